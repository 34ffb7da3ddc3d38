/*
 * Supplies a fixed, stateless set of report settings. Every override returns a constant, so each
 * instance reports the same header, footer, title and logo, and turns off decimal hours,
 * total-only output, hidden colors, black-and-white charts and rounding.
 */
namespace MultiTimer.Reports
{
	/// <summary>
	/// Defines the standard, default report settings.
	/// </summary>
	public class DefaultReportSettings : ReportSettings
	{
		public override string TopLeftText
		{
			// Returned as literal text with $: tokens; nothing here replaces them.
			get { return "Page $:Report.CurrentPageNumber; of $:Report.PageCount"; }
		}

		public override string TopCenterText
		{
			get { return string.Empty; }
		}

		public override string TopRightText
		{
			get { return "$:Report.PrintTime"; }
		}

		public override string BottomLeftText
		{
			get { return string.Empty; }
		}

		public override string BottomCenterText
		{
			get { return "Printed by yaTimer (www.timetracker.example)"; }
		}

		public override string BottomRightText
		{
			get { return string.Empty; }
		}

		public override string TitleImage
		{
			// A WPF pack URI to an image resource in the application, paired with the 80 by 80
			// size below.
			get { return "pack://application:,,,/Images/Icon256.png"; }
		}

		public override double TitleImageWidth
		{
			get { return 80; }
		}

		public override double TitleImageHeight
		{
			get { return 80; }
		}

		public override string Title
		{
			get { return "yaTimer"; }
		}

		public override string SubTitle
		{
			get { return "$ReportName"; }
		}

		public override string BelowTitleText
		{
			get { return string.Empty; }
		}

		public override bool DecimalHours
		{
			get { return false; }
		}

		public override bool TotalTimeOnly
		{
			get { return false; }
		}

		public override bool HideColors
		{
			get { return false; }
		}

		public override int LogoLocation
		{
			get { return 0; }
		}

		public override bool ShowReportDetails
		{
			get { return true; }
		}

		public override int FirstDayOfWeek
		{
			// -1 matches the field default that CustomReportSettings keeps when one of its shorter
			// constructors is used.
			get { return -1; }
		}

		public override bool DisplayChartsInBW
		{
			get { return false; }
		}

		public override bool EnableRounding
		{
			get { return false; }
		}

		public override int RoundingDirection
		{
			get { return 0; }
		}

		public override double RoundToMinutes
		{
			get { return 0; }
		}

		public override double IgnoreUnderMinutes
		{
			get { return 0; }
		}
	}
}
