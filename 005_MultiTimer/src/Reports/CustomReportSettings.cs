/*
 * Holds a user-defined set of report header and footer texts, title and logo, time formatting and
 * rounding options as values fixed at construction. Five constructors take 11, 14, 17, 18 and 22
 * arguments. Each repeats the previous list in the same order and appends new values, and any
 * value a shorter constructor does not take keeps its field default. Every stored value is read
 * back through an override of a ReportSettings property, and all of them but BelowTitleText carry
 * a ConfigurationProperty attribute. Parse turns a saved settings string into an instance through
 * SavedConfiguration.
 */
using System;

namespace MultiTimer.Reports
{
	/// <summary>
	/// The first argument, 4, equals the highest second argument given to any ConfigurationProperty
	/// below, which is used only on the four rounding properties.
	/// </summary>
	[ConfigurationVersion(4, 0)]
	public class CustomReportSettings : ReportSettings
	{
		/// <summary>
		/// Each field is assigned only in the constructors and read by exactly one property getter,
		/// so no member here changes an instance after it is built.
		/// </summary>
		private string _topLeftText;
		private string _topCenterText;
		private string _topRightText;
		private string _bottomLeftText;
		private string _bottomCenterText;
		private string _bottomRightText;
		private string _title;
		private string _subtitle;
		private string _titleImage;
		/// <summary>
		/// Width and height are stored as passed; no constructor checks them for zero or negative
		/// values.
		/// </summary>
		private double _titleImageWidth;
		private double _titleImageHeight;
		private bool _decimalHours;
		private bool _totalTimeOnly;
		private bool _hideColors;
		private int _logoLocation;
		private bool _displayChartsInBW;
		/// <summary>
		/// The rounding fields stay false, 0 and 0 unless the 22-argument constructor is used,
		/// matching the values DefaultReportSettings returns.
		/// </summary>
		private bool _enableRounding;
		private int _roundingDirection;
		private double _roundToMinutes;
		private double _ignoreUnderMinutes;

		//Custom default goes here.
		private bool _showLineBelowTitle = true;
		/// <summary>
		/// Field initializers run before any constructor body. The version 1 and 2 constructors
		/// never assign these two fields, so they leave them at true and -1, the same values
		/// DefaultReportSettings gives for ShowReportDetails and FirstDayOfWeek. For example, an
		/// object built with the 14-argument constructor reports ShowReportDetails true,
		/// LogoLocation 0 and FirstDayOfWeek -1.
		/// </summary>
		private int _firstDayOfWeek = -1;

		/// <summary>
		/// Version 1 Constructor
		/// </summary>
		public CustomReportSettings(string topLeftText, string topCenterText, string topRightText, string bottomLeftText, string bottomCenterText, string bottomRightText, string title, string subtitle, string titleImage, double titleImageWidth, double titleImageHeight)
		{
			// Assigns only the page texts, titles and image; the formatting flags stay false.
			_topLeftText = topLeftText;
			_topCenterText = topCenterText;
			_topRightText = topRightText;
			_bottomLeftText = bottomLeftText;
			_bottomCenterText = bottomCenterText;
			_bottomRightText = bottomRightText;
			_title = title;
			_subtitle = subtitle;
			_titleImage = titleImage;
			_titleImageWidth = titleImageWidth;
			_titleImageHeight = titleImageHeight;
		}

		/// <summary>
		/// Version 2 Constructor
		/// </summary>
		public CustomReportSettings(string topLeftText, string topCenterText, string topRightText, string bottomLeftText, string bottomCenterText, string bottomRightText, string title, string subtitle, string titleImage, double titleImageWidth, double titleImageHeight, bool decimalHours, bool totalTimeOnly, bool hideColors)
		{
			_topLeftText = topLeftText;
			_topCenterText = topCenterText;
			_topRightText = topRightText;
			_bottomLeftText = bottomLeftText;
			_bottomCenterText = bottomCenterText;
			_bottomRightText = bottomRightText;
			_title = title;
			_subtitle = subtitle;
			_titleImage = titleImage;
			_titleImageWidth = titleImageWidth;
			_titleImageHeight = titleImageHeight;
			_decimalHours = decimalHours;
			_totalTimeOnly = totalTimeOnly;
			_hideColors = hideColors;
		}

		/// <summary>
		/// Version 3 Constructor
		/// </summary>
		public CustomReportSettings(string topLeftText, string topCenterText, string topRightText, string bottomLeftText, string bottomCenterText, string bottomRightText, string title, string subtitle, string titleImage, double titleImageWidth, double titleImageHeight, bool decimalHours, bool totalTimeOnly, bool hideColors, bool showLine, int logoLocation, int firstDayOfWeek)
		{
			_topLeftText = topLeftText;
			_topCenterText = topCenterText;
			_topRightText = topRightText;
			_bottomLeftText = bottomLeftText;
			_bottomCenterText = bottomCenterText;
			_bottomRightText = bottomRightText;
			_title = title;
			_subtitle = subtitle;
			_titleImage = titleImage;
			_titleImageWidth = titleImageWidth;
			_titleImageHeight = titleImageHeight;
			_decimalHours = decimalHours;
			_totalTimeOnly = totalTimeOnly;
			_hideColors = hideColors;
			// The showLine argument is what the ShowReportDetails property returns.
			_showLineBelowTitle = showLine;
			_logoLocation = logoLocation;
			_firstDayOfWeek = firstDayOfWeek;
		}

		/// <summary>
		/// Same as the version 3 constructor plus displayChartsInBW; rounding stays off with zero
		/// minute values.
		/// </summary>
		public CustomReportSettings(string topLeftText, string topCenterText, string topRightText, string bottomLeftText, string bottomCenterText, string bottomRightText, string title, string subtitle, string titleImage, double titleImageWidth, double titleImageHeight, bool decimalHours, bool totalTimeOnly, bool hideColors, bool showLine, int logoLocation, int firstDayOfWeek, bool displayChartsInBW)
		{
			_topLeftText = topLeftText;
			_topCenterText = topCenterText;
			_topRightText = topRightText;
			_bottomLeftText = bottomLeftText;
			_bottomCenterText = bottomCenterText;
			_bottomRightText = bottomRightText;
			_title = title;
			_subtitle = subtitle;
			_titleImage = titleImage;
			_titleImageWidth = titleImageWidth;
			_titleImageHeight = titleImageHeight;
			_decimalHours = decimalHours;
			_totalTimeOnly = totalTimeOnly;
			_hideColors = hideColors;
			_showLineBelowTitle = showLine;
			_logoLocation = logoLocation;
			_firstDayOfWeek = firstDayOfWeek;
			_displayChartsInBW = displayChartsInBW;
		}

		/// <summary>
		/// Sets all 22 fields, so no field default survives; the rounding direction is stored as
		/// given, without a range check.
		/// </summary>
		public CustomReportSettings(string topLeftText, string topCenterText, string topRightText, string bottomLeftText, string bottomCenterText, string bottomRightText, string title, string subtitle, string titleImage, double titleImageWidth, double titleImageHeight, bool decimalHours, bool totalTimeOnly, bool hideColors, bool showLine, int logoLocation, int firstDayOfWeek, bool displayChartsInBW, bool enableRounding, int roudingDirection, double roundToMinutes, double ignoreUnderMinutes)
		{
			_topLeftText = topLeftText;
			_topCenterText = topCenterText;
			_topRightText = topRightText;
			_bottomLeftText = bottomLeftText;
			_bottomCenterText = bottomCenterText;
			_bottomRightText = bottomRightText;
			_title = title;
			_subtitle = subtitle;
			_titleImage = titleImage;
			_titleImageWidth = titleImageWidth;
			_titleImageHeight = titleImageHeight;
			_decimalHours = decimalHours;
			_totalTimeOnly = totalTimeOnly;
			_hideColors = hideColors;
			_showLineBelowTitle = showLine;
			_logoLocation = logoLocation;
			_firstDayOfWeek = firstDayOfWeek;
			_displayChartsInBW = displayChartsInBW;
			_enableRounding = enableRounding;
			_roundingDirection = roudingDirection;
			_roundToMinutes = roundToMinutes;
			_ignoreUnderMinutes = ignoreUnderMinutes;
		}

		#region Properties
		/// <summary>
		/// In every ConfigurationProperty here, the second argument marks the constructor that
		/// first accepts the value. It is 0 for the 11 values of version 1, 1 for the three added
		/// by version 2, 2 for version 3, 3 for displayChartsInBW and 4 for the rounding values.
		/// The third argument is -1 throughout.
		/// </summary>
		[ConfigurationProperty(0, 0, -1)]
		public override string TopLeftText
		{
			get { return _topLeftText; }
		}

		[ConfigurationProperty(1, 0, -1)]
		public override string TopCenterText
		{
			get { return _topCenterText; }
		}

		[ConfigurationProperty(2, 0, -1)]
		public override string TopRightText
		{
			get { return _topRightText; }
		}

		[ConfigurationProperty(3, 0, -1)]
		public override string BottomLeftText
		{
			get { return _bottomLeftText; }
		}

		[ConfigurationProperty(4, 0, -1)]
		public override string BottomCenterText
		{
			get { return _bottomCenterText; }
		}

		[ConfigurationProperty(5, 0, -1)]
		public override string BottomRightText
		{
			get { return _bottomRightText; }
		}

		/// <summary>
		/// First arguments run 0 to 21 with no gaps or repeats, but not in declaration order: the
		/// image properties are 8 to 10, while Title and SubTitle, declared after them, are 6 and
		/// 7.
		/// </summary>
		[ConfigurationProperty(8, 0, -1)]
		public override string TitleImage
		{
			get { return _titleImage; }
		}

		[ConfigurationProperty(9, 0, -1)]
		public override double TitleImageWidth
		{
			get { return _titleImageWidth; }
		}

		[ConfigurationProperty(10, 0, -1)]
		public override double TitleImageHeight
		{
			get { return _titleImageHeight; }
		}

		[ConfigurationProperty(6, 0, -1)]
		public override string Title
		{
			get { return _title; }
		}

		[ConfigurationProperty(7, 0, -1)]
		public override string SubTitle
		{
			get { return _subtitle; }
		}

		/// <summary>
		/// Not persisted in configuration for custom.
		/// </summary>
		public override string BelowTitleText
		{
			get { return string.Empty; }	//Has no effect for custom.
		}

		[ConfigurationProperty(11, 1, -1)]
		public override bool DecimalHours
		{
			get { return _decimalHours; }
		}

		[ConfigurationProperty(12, 1, -1)]
		public override bool TotalTimeOnly
		{
			get { return _totalTimeOnly; }
		}

		[ConfigurationProperty(13, 1, -1)]
		public override bool HideColors
		{
			get { return _hideColors; }
		}

		/// <summary>
		/// Backed by _showLineBelowTitle, so it is true unless a version 3 or later constructor
		/// passes showLine as false.
		/// </summary>
		[ConfigurationProperty(14, 2, -1)]
		public override bool ShowReportDetails
		{
			get { return this._showLineBelowTitle; }
		}

		[ConfigurationProperty(15, 2, -1)]
		public override int LogoLocation
		{
			get { return this._logoLocation; }
		}

		[ConfigurationProperty(16, 2, -1)]
		public override int FirstDayOfWeek
		{
			get { return this._firstDayOfWeek; }
		}

		[ConfigurationProperty(17, 3, -1)]
		public override bool DisplayChartsInBW
		{
			get { return _displayChartsInBW; }
		}

		[ConfigurationProperty(18, 4, -1)]
		public override bool EnableRounding
		{
			get { return _enableRounding; }
		}

		[ConfigurationProperty(19, 4, -1)]
		public override int RoundingDirection
		{
			get { return _roundingDirection; }
		}

		[ConfigurationProperty(20, 4, -1)]
		public override double RoundToMinutes
		{
			get { return _roundToMinutes; }
		}

		[ConfigurationProperty(21, 4, -1)]
		public override double IgnoreUnderMinutes
		{
			get { return _ignoreUnderMinutes; }
		}
		#endregion


		public static CustomReportSettings Parse(string settingsString)
		{
			// No checks happen here; the string goes straight to SavedConfiguration.Parse typed to
			// this class, and whatever that returns or throws reaches the caller.
			return SavedConfiguration.Parse<CustomReportSettings>(settingsString);
		}
	}
}
