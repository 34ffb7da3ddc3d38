/*
 * A WPF dialog for editing report header, footer and title texts, the logo, and time formatting
 * and rounding, with a live preview. A private CustomizationSettings instance is the DataContext
 * and holds every edited value. Once the window has loaded, each PropertyChanged from it restarts
 * a half-second DispatcherTimer, so a burst of edits produces one preview refresh. On the tick,
 * the Settings getter builds a CustomReportSettings from the current values, and the preview
 * report is re-prepared and redrawn. The Settings setter maps a saved settings object back onto
 * the form. A text that matches no preset lands in the custom entry of its list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using LorriNo.Wpf;
using LorriNo.Wpf.CommonDialogs;

namespace MultiTimer
{
    public partial class CustomizeReportsWindow : Window
    {
        /// <summary>
        /// Settings fields are shown in inches and WPF uses device-independent units, so 1.5 inches
        /// becomes 1.5 * 96 = 144 units.
        /// </summary>
        private const double WpfPerInch = 96;


        /// <summary>
        /// Set only in the Loaded handler, so TextSelectionChanged ignores selection events raised
        /// before the window has finished loading.
        /// </summary>
        bool _loaded = false;
        CustomizationSettings _data;

        /// <summary>
        /// Debounce timer. SettingsChanged restarts it on every edit, and its tick does the
        /// expensive preview rebuild once the edits stop.
        /// </summary>
        System.Windows.Threading.DispatcherTimer _previewUpdateDelay;
        MultiTimer.Reports.ReportParameters _reportParams;
        
        /// <summary>
        /// DataContext is assigned before InitializeComponent, so the XAML bindings find _data when
        /// they are created. The timer is not started here, and the first preview is drawn in the
        /// Loaded handler.
        /// </summary>
        public CustomizeReportsWindow(MultiTimer.Reports.ReportBase previewReport, 
            MultiTimer.Reports.ReportParameters reportParams,
            LorriNo.Wpf.Reports.UI.PrintingUIController controller)
        {
            _reportParams = reportParams;
            PreviewReport = previewReport;
            Controller = controller;

            _previewUpdateDelay = new System.Windows.Threading.DispatcherTimer();
            _previewUpdateDelay.Interval = TimeSpan.FromSeconds(0.5);
            _previewUpdateDelay.Tick += new EventHandler(PreviewUpdateDelayTick);

            _data = new CustomizationSettings();
            DataContext = _data;
            InitializeComponent();
        }

        /// <summary>
        /// Stopping first makes each burst of edits refresh once. The preview report receives
        /// freshly built settings and re-prepares its data with the stored parameters before the
        /// control redraws.
        /// </summary>
        void PreviewUpdateDelayTick(object sender, EventArgs e)
        {
            _previewUpdateDelay.Stop();
            
            PreviewReport.Settings = this.Settings;
            PreviewReport.CallPrepareData(_reportParams);
            PreviewControl.Refresh();
            // Computed only once, the first time this runs, as page size minus margins. For
            // example, 816 wide with 96 on each side gives 624. The PrintableSize setter then
            // re-checks whether the logo is too big.
            if (_data.PrintableSize.Width <= 0)
                _data.PrintableSize = new Size(
                    PreviewReport.PageSize.Width - Controller.PageSetting.Margin.Left - Controller.PageSetting.Margin.Right,
                    PreviewReport.PageSize.Height - Controller.PageSetting.Margin.Top - Controller.PageSetting.Margin.Bottom);
        }

        /// <summary>
        /// Draws the first preview with the report's current settings. PropertyChanged is
        /// subscribed last, so the setup steps above do not start the debounce timer.
        /// </summary>
        void CustomizeReportsWindowLoaded(object sender, RoutedEventArgs e)
        {
            WpfHelper.RemoveMinMax(this);
            _loaded = true;
            PreviewControl.Controller = Controller;
            PreviewControl.ToRender = PreviewReport;
            PreviewReport.CallPrepareData(_reportParams);
            PreviewControl.Refresh();
            _data.PropertyChanged += new PropertyChangedEventHandler(SettingsChanged);
        }

        /// <summary>
        /// Stop followed by Start resets the interval, so the refresh fires 0.5 s after the last
        /// change rather than after the first. The selection handlers also call this with null
        /// arguments.
        /// </summary>
        void SettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            _previewUpdateDelay.Stop();
            _previewUpdateDelay.Start();
        }

        //WPF size is 96 per inch, our settings display in inches
        static double ToWpf(double displayValue) { return displayValue * WpfPerInch;}
        /// <summary>
        /// Inverse of ToWpf. For example, 144 units divided by 96 gives 1.5 inches, the value shown
        /// in the width and height fields.
        /// </summary>
        static double FromWpf(double wpfValue) { return wpfValue / WpfPerInch;}
        public MultiTimer.Reports.ReportBase PreviewReport { get; private set; }
        public LorriNo.Wpf.Reports.UI.PrintingUIController Controller { get; private set; }

        public MultiTimer.Reports.ReportSettings Settings
        {
            // The logo is chosen by mode. No logo gives an empty URI and a 0x0 size. The built-in
            // icon uses a fixed 80x80 WPF units. A custom image uses the chosen file, with its
            // inch sizes converted to WPF units.
            get
            {
                string logoImageUri;
                double logoImageWidth, logoImageHeight;
                if (_data.IsLogoNone)
                {
                    logoImageUri = string.Empty;
                    logoImageWidth = 0; logoImageHeight = 0;
                }
                else if (_data.IsLogoYaTimer)
                {
                    logoImageUri = "pack://application:,,,/Images/Icon256.png";
                    logoImageWidth = logoImageHeight = 80;
                }
                else
                {
                    logoImageUri = _data.LogoImageFile;
                    logoImageWidth = ToWpf(_data.LogoWidthText);
                    logoImageHeight = ToWpf(_data.LogoHeightText);
                }

                // Each text is the InnerText of the current item in its list, not the label shown
                // to the user. A rounding value of -1 means disabled: the enable flag is false and
                // the direction is passed as 0. For example, "Always round up" gives true and 1.
                return new MultiTimer.Reports.CustomReportSettings(
                    ((TextOption)_data.TLTexts.CurrentItem).InnerText,
                    ((TextOption)_data.TCTexts.CurrentItem).InnerText,
                    ((TextOption)_data.TRTexts.CurrentItem).InnerText,
                    ((TextOption)_data.BLTexts.CurrentItem).InnerText,
                    ((TextOption)_data.BCTexts.CurrentItem).InnerText,
                    ((TextOption)_data.BRTexts.CurrentItem).InnerText,
                    ((TextOption)_data.TitleTexts.CurrentItem).InnerText,
                    ((TextOption)_data.SubTitleTexts.CurrentItem).InnerText,
                    logoImageUri, logoImageWidth, logoImageHeight,
                    _data.TimeFormatDecimal, _data.TotalTimeOnly, _data.HideColors,
                    _data.TitleShowDetails, _data.LogoLocation,
                    _data.FisrtDayOfWeek, _data.DisplayChartsInBW,
                    _data.RoundingDirection.Value != -1, _data.RoundingDirection.Value == -1 ? 0 : _data.RoundingDirection.Value,
                    _data.RoundToMinutes, _data.IgnoreUnder
                    );
            }
            // Reverses the getter: it pushes a saved settings object into _data. Any resulting
            // PropertyChanged events restart the preview timer only after the window has loaded.
            set
            {
                // Each list moves to the entry whose inner text equals the saved text. A text with
                // no match becomes the custom entry's text.
                SetTextOptionsCurrentPosition(_data.TitleTexts, value.Title);
                SetTextOptionsCurrentPosition(_data.SubTitleTexts, value.SubTitle);
                SetTextOptionsCurrentPosition(_data.TLTexts, value.TopLeftText);
                SetTextOptionsCurrentPosition(_data.TCTexts, value.TopCenterText);
                SetTextOptionsCurrentPosition(_data.TRTexts, value.TopRightText);
                SetTextOptionsCurrentPosition(_data.BLTexts, value.BottomLeftText);
                SetTextOptionsCurrentPosition(_data.BCTexts, value.BottomCenterText);
                SetTextOptionsCurrentPosition(_data.BRTexts, value.BottomRightText);

                // Matches the getter's three cases: an empty image is no logo, the icon URI is the
                // built-in logo, and anything else is a file.
                if (string.IsNullOrEmpty(value.TitleImage))
                    _data.IsLogoNone = true;
                else if (value.TitleImage == "pack://application:,,,/Images/Icon256.png")
                    _data.IsLogoYaTimer = true;
                else
                {
                    _data.IsLogoImage = true;
                    // The file must be set before the sizes. The LogoImageFile setter resets width
                    // and height to the image's natural size, and the next two lines then restore
                    // the saved size.
                    _data.LogoImageFile = value.TitleImage;
                    _data.LogoWidthText = FromWpf(value.TitleImageWidth);
                    _data.LogoHeightText = FromWpf(value.TitleImageHeight);
                }

                _data.TimeFormatDecimal = value.DecimalHours;
                _data.TotalTimeOnly = value.TotalTimeOnly;
                _data.HideColors = value.HideColors;
                _data.TitleShowDetails = value.ShowReportDetails;
                _data.LogoLocation = value.LogoLocation;
                _data.FisrtDayOfWeek = value.FirstDayOfWeek;
                _data.DisplayChartsInBW = value.DisplayChartsInBW;

                // Single requires exactly one option with the saved value, so with rounding
                // enabled the direction must be 0, 1 or 2. With rounding off, the "Disable
                // rounding" option at index 0 is selected.
                _data.RoundingDirection = value.EnableRounding ?
                    _data.RoundingOptions.Where<RoundingOption>(x => x.Value == value.RoundingDirection).Single() : _data.RoundingOptions[0];
                _data.RoundToMinutes = value.RoundToMinutes;
                _data.IgnoreUnder = value.IgnoreUnderMinutes;
            }
        }

        /// <summary>
        /// Linear search on InnerText, and the first match wins. An empty string therefore selects
        /// "Blank", not the empty custom entry. With no match, the last item (the custom entry, as
        /// GetTextOptionList builds it) takes the text. For example, "Jake's reports" then shows as
        /// "Custom Text (Jake's reports)".
        /// </summary>
        void SetTextOptionsCurrentPosition(ListCollectionView view, string currentText)
        {
            int idx = -1;
            for (int ii = 0; ii < view.Count; ii++)
                if (((TextOption)view.GetItemAt(ii)).InnerText == currentText) { idx = ii; break; }

            if (idx == -1)
            {
                TextOption custom = (TextOption)view.GetItemAt(view.Count - 1);
                custom.SetCustomText(currentText);
            }
            view.MoveCurrentToPosition(idx == -1 ? view.Count - 1 : idx);
        }


        /// <summary>
        /// One choice in a text combo: a label for display plus the inner text sent to the report.
        /// Only the custom entry changes its inner text after it is created.
        /// </summary>
        private class TextOption : INotifyPropertyChanged
        {
            public TextOption(string displayText, string innerText, bool isCustom)
            {
                _displayText = displayText;
                _innerText = innerText;
                _isCustom = isCustom;
            }

            /// <summary>
            /// This constructor leaves _isCustom false, so the option always displays just its
            /// label.
            /// </summary>
            public TextOption(string displayText, string innerText)
            {
                _displayText = displayText;
                _innerText = innerText;
            }

            /// <summary>
            /// A custom entry with text shows the label followed by the text in parentheses. An
            /// empty custom entry and all preset entries show the bare label.
            /// </summary>
            public override string ToString()
            {
                if (_isCustom)
                    if (string.IsNullOrEmpty(_innerText))
                        return _displayText;
                    else
                        return _displayText + " (" + _innerText + ")";
                else
                    return _displayText;
            }

            public string DisplayText { get { return ToString(); } }

            public string InnerText { get { return _innerText; } }
            public bool IsCustom { get { return _isCustom; } }

            /// <summary>
            /// Raises changes for both DisplayText and InnerText, because DisplayText is computed
            /// from the inner text and the bound combo must redraw it.
            /// </summary>
            public void SetCustomText(string text)
            {
                _innerText = text;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DisplayText"));
                    PropertyChanged(this, new PropertyChangedEventArgs("InnerText"));
                }
            }
            
            private string _displayText;
            private string _innerText;
            private bool _isCustom;

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Each call builds a new collection and view, so each of the eight lists keeps its own
        /// current position and its own custom entry. The custom entry must stay last, because
        /// SetTextOptionsCurrentPosition writes unmatched text into the final item. The inner
        /// strings are passed to the report unchanged.
        /// </summary>
        private static ListCollectionView GetTextOptionList()
        {
            ListCollectionView result = new ListCollectionView
                    (new System.Collections.ObjectModel.ObservableCollection<TextOption>()
                    { new TextOption("Blank", string.Empty),
                      new TextOption("Page #", "Page $:Report.CurrentPageNumber;"),
                      new TextOption("Page # of #", "Page $:Report.CurrentPageNumber; of $:Report.PageCount"),
                      new TextOption("Date/Time", "$:Report.PrintTime"),
                      new TextOption("Printed on Date/Time", "Printed on $:Report.PrintTime"),
                      new TextOption("Report Name", "$ReportName"),
                      new TextOption("yaTimer", "yaTimer"),
                      new TextOption("Printed by yaTimer (www.product-site.example)", "Printed by yaTimer (www.product-site.example)"),
                      new TextOption("Custom Text", string.Empty, true),
                    });

            return result;
        }


        /// <summary>
        /// Choosing the custom entry prompts for its text. If the prompt is cancelled (null) and
        /// the previous choice was not custom, the combo reverts to the previous item. Every
        /// accepted path ends by restarting the preview timer.
        /// </summary>
        void TextSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!_loaded) return;
            TextOption selected = ((SelectionChangedEventArgs)e).AddedItems[0] as TextOption;
            if (selected == null) return;
            if( selected.IsCustom)
            {
                string customText = GetString.ShowDialog(this, "Set Custom Text", "Enter text to show on report", 
                    "Text:", "Example: Jake's reports", string.Empty, null);
                if (customText != null)
                {
                    selected.SetCustomText(customText);
                }
                else if (!((TextOption)((SelectionChangedEventArgs)e).RemovedItems[0]).IsCustom)
                {
                    ((ComboBox)sender).SelectedItem = ((SelectionChangedEventArgs)e).RemovedItems[0];
                }
            }
            SettingsChanged(null, null);
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, and null counts as cancel. Setting LogoImageFile
        /// loads the image, switches to custom-image mode and resets the logo size.
        /// </summary>
        void LogoBrowseClick(object sender, RoutedEventArgs e)
        {
            LorriNo.Wpf.CommonDialogs.OpenFileDialog d = new LorriNo.Wpf.CommonDialogs.OpenFileDialog();
            d.Filter = "Image Files(*.BMP;*.JPG;*.GIF;*.PNG)|*.BMP;*.JPG;*.GIF;*.PNG|All files (*.*)|*.*";
            if (d.ShowDialog(this) ?? false)
            {
                _data.LogoImageFile = d.FileName;
            }
        }

        /// <summary>
        /// Rounding that is enabled needs a positive interval. For example, "Always round up" with
        /// 0 minutes shows the message and leaves the dialog open. Otherwise DialogResult true
        /// closes it.
        /// </summary>
        void OkClick(object sender, RoutedEventArgs e)
        {
            if (_data.RoundingDirection.Value != -1 && _data.RoundToMinutes <= 0)
            {
                MessageBox.Show(this, "Round to field is set incorrectly, please set a number (in minutes) or disable rounding",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            this.DialogResult = true;
        }

        /// <summary>
        /// Sends a combo selection change into the same debounced refresh. Some values, such as
        /// FisrtDayOfWeek, change a view's current item without raising PropertyChanged.
        /// </summary>
        void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged(null, null);
        }

        /// <summary>
        /// A choice in the rounding combo. The Value -1 means rounding is disabled, and the other
        /// values are passed through as the rounding direction.
        /// </summary>
        private class RoundingOption
        {
            public RoundingOption(string name, int value) { Name = name; Value = value; }
            public string Name { get; private set; }
            public int Value { get; private set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// The model bound to the form. Each setter raises PropertyChanged, which drives the
        /// preview debounce. It also tracks the logo load and size errors shown through
        /// ErrorMessage.
        /// </summary>
        private class CustomizationSettings : INotifyPropertyChanged
        {
            /// <summary>
            /// Index order is 0 title, 1 subtitle, then 2 to 7 for top left, center and right,
            /// followed by bottom left, center and right, as the accessors below map them.
            /// </summary>
            ListCollectionView[] _allTexts;
            bool _titleShowDetails;

            /// <summary>
            /// Stays zero until the first preview tick fills it in. Until then the too-big check in
            /// NotifyLogoSizeUpdate is skipped.
            /// </summary>
            Size _printableSize;

            public Size PrintableSize
            {
                get { return _printableSize; }
                set 
                { 
                    _printableSize = value;
                    NotifyLogoSizeUpdate();
                }
            }

            public CustomizationSettings()
            {
                _allTexts = new ListCollectionView[]
                {
                    GetTextOptionList(),
                    GetTextOptionList(),
                    GetTextOptionList(),
                    GetTextOptionList(),
                    GetTextOptionList(),
                    GetTextOptionList(),
                    GetTextOptionList(),
                    GetTextOptionList()
                };

                // Index 0 is the disabled option, and the Settings setter uses it when rounding is
                // off. RoundingDirection stays null until something assigns it.
                _roundingOptions = new List<RoundingOption>()
                {
                    new RoundingOption("Disable rounding", -1),
                    new RoundingOption("Round to nearest", 0),
                    new RoundingOption("Always round up", 1),
                    new RoundingOption("Always round down", 2)
                };
            }

            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged(string prop) {if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop)); }


            public ListCollectionView TLTexts { get { return _allTexts[2]; } }
            public ListCollectionView TCTexts { get { return _allTexts[3]; } }
            public ListCollectionView TRTexts { get { return _allTexts[4]; } }
            public ListCollectionView BLTexts { get { return _allTexts[5]; } }
            public ListCollectionView BCTexts { get { return _allTexts[6]; } }
            public ListCollectionView BRTexts { get { return _allTexts[7]; } }
            public ListCollectionView TitleTexts { get { return _allTexts[0]; } }
            public ListCollectionView SubTitleTexts { get { return _allTexts[1]; } }

            public bool TitleShowDetails
            {
                get { return _titleShowDetails; }
                set { _titleShowDetails = value; OnPropertyChanged("TitleShowDetails"); }
            }

            /// <summary>
            /// All three flags read the same _logoMode, so one change must refresh all three radio
            /// bindings.
            /// </summary>
            void NotifyLogoModeUpdate()
            {
                OnPropertyChanged("IsLogoNone");
                OnPropertyChanged("IsLogoYaTimer");
                OnPropertyChanged("IsLogoImage");
            }

            /// <summary>
            /// Logo mode: 0 means no logo, 1 the built-in icon, and 2 a custom image file.
            /// </summary>
            int _logoMode = 0;
            public bool IsLogoNone 
            { 
                get { return _logoMode == 0; } 
                // Assigning false leaves the mode unchanged, so only the radio button being
                // checked switches it. The notification is still raised in both cases.
                set { if (value) _logoMode = 0; NotifyLogoModeUpdate(); } 
            }
            public bool IsLogoYaTimer
            {
                get { return _logoMode == 1; }
                set { if (value) _logoMode = 1; NotifyLogoModeUpdate(); }
            }
            public bool IsLogoImage
            {
                get { return _logoMode == 2; }
                set { if (value) _logoMode = 2; NotifyLogoModeUpdate(); }
            }

            string _logoImageFile;
            /// <summary>
            /// An empty or null value is stored with no load. Otherwise it is loaded as an absolute
            /// URI, so a relative path fails and goes to the catch block. On success the mode
            /// becomes custom image and the size resets to the natural size in inches: for example,
            /// 192 units wide gives 2 inches.
            /// </summary>
            public string LogoImageFile
            {
                get { return _logoImageFile; }
                set 
                {
                    _logoImageFile = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        try
                        {
                            System.Windows.Media.Imaging.BitmapImage i = new System.Windows.Media.Imaging.BitmapImage(new Uri(value, UriKind.Absolute));
                            _logoImageWidth = i.Width;
                            _logoImageHeight = i.Height;
                            _logoMode = 2; //a logo is custom image when we set the file, could be already set if this comes from the constructor
                            _logoWidth = FromWpf(_logoImageWidth);
                            _logoHeight = FromWpf(_logoImageHeight);
                            NotifyLogoModeUpdate();
                            //notify logo update size resets the error flags
                            NotifyLogoSizeUpdate();
                            // The error notification is raised only when the flag actually
                            // changes, here from failed to loaded.
                            if (_errorCantLoadImage)
                            {
                                _errorCantLoadImage = false;
                                NotifyErrorMessage();
                            }
                        }
                        catch
                        {
                            // On failure the mode and inch sizes are left as they were. The
                            // natural size is zeroed, which turns off aspect-ratio scaling until
                            // an image loads.
                            if (!_errorCantLoadImage)
                            {
                                _errorCantLoadImage = true;
                                NotifyErrorMessage();
                            }
                            _logoImageWidth = 0; _logoImageHeight = 0;
                        }
                    }
                    OnPropertyChanged("LogoImageFile");
                }
            }

            void NotifyLogoSizeUpdate()
            {
                // The image is too big if it is wider than the printable width or taller than half
                // the printable height, both compared in WPF units, once the printable size is known.
                bool tooBig = _printableSize.Width > 0 && _printableSize.Height > 0 && _logoMode == 2
                    && (ToWpf(_logoWidth) > _printableSize.Width || ToWpf(_logoHeight) > (_printableSize.Height / 2));
                // For example, with a printable size of 624 x 864, a 7-inch width (672) is too
                // wide and a 5-inch height (480) exceeds 432. Both field notifications fire every
                // time, because a setter may have changed the other dimension.
                if (_errorImageTooBig != tooBig)
                {
                    _errorImageTooBig = tooBig;
                    NotifyErrorMessage();
                }
                OnPropertyChanged("LogoWidthText");
                OnPropertyChanged("LogoHeightText");
            }

            //_logoWidth and logoHeight are the current desired image logo size in inches
            double _logoWidth;
            double _logoHeight;
            /// <summary>
            /// With the aspect ratio locked and a known natural size, the height follows the width.
            /// For example, a 400x200 image set to 3 inches wide becomes 1.5 inches tall.
            /// </summary>
            public double LogoWidthText
            {
                get { return _logoWidth; }
                set 
                { 
                    _logoWidth = value;
                    if (LogoMaintainAspect && _logoImageHeight != 0 && _logoImageWidth != 0)
                    {
                        _logoHeight = (value / _logoImageWidth) * _logoImageHeight;
                    }

                    NotifyLogoSizeUpdate();
                }
            }
            /// <summary>
            /// The mirror of LogoWidthText. For example, a 400x200 image set to 1 inch tall becomes
            /// 2 inches wide.
            /// </summary>
            public double LogoHeightText
            {
                get { return _logoHeight; }
                set 
                { 
                    _logoHeight = value;
                    if (LogoMaintainAspect && _logoImageHeight != 0 && _logoImageWidth != 0)
                    {
                        _logoWidth = (value / _logoImageHeight) * _logoImageWidth;
                    }
                   
                    NotifyLogoSizeUpdate();
                }
            }

            /// <summary>
            /// Natural image size in WPF units, taken from the loaded bitmap. It is zero when no
            /// image has loaded, which disables aspect scaling.
            /// </summary>
            double _logoImageHeight;
            double _logoImageWidth;
            bool _logoMaintainAspect;
            public bool LogoMaintainAspect
            {
                get { return _logoMaintainAspect; }
                set 
                { 
                    _logoMaintainAspect = value;
                    // Reassigning the current width runs the width setter, which recomputes the
                    // height from the natural ratio.
                    if (value) LogoWidthText = _logoWidth; //kind of a hack, i set it to the same and 'update' will fix the height
                    OnPropertyChanged("LogoMaintainAspect"); 
                }
            }


            List<string> _logoLocationOptions = new List<string>() { "Left", "Right", "Center" };
            public IList<string> LogoLocationOptions { get { return _logoLocationOptions; } }
            int _logoLocation;
            public int LogoLocation
            {
                get { return _logoLocation; }
                set { _logoLocation = value; OnPropertyChanged("LogoLocation"); }
            }


            bool _formatTimeDecimal;
            public bool TimeFormatDecimal
            {
                get { return _formatTimeDecimal; }
                set { _formatTimeDecimal = value; OnPropertyChanged("TimeFormatDecimal"); }
            }

            bool _formatTotalTimeOnly;
            public bool TotalTimeOnly
            {
                get { return _formatTotalTimeOnly; }
                set { _formatTotalTimeOnly = value; OnPropertyChanged("TotalTimeOnly"); }
            }

            bool _formatHideColors;
            public bool HideColors
            {
                get { return _formatHideColors; }
                set { _formatHideColors = value; OnPropertyChanged("HideColors"); }
            }

            /// <summary>
            /// Keys: -1 follows regional settings, 0 is Sunday and 1 is Monday. The FisrtDayOfWeek
            /// property maps each key to a list position.
            /// </summary>
            IList<KeyValuePair<int, string>> _formatFirstDay = new List<KeyValuePair<int, string>>()
            {
                new KeyValuePair<int,string>(-1, "Use Regional Settings"), 
                new KeyValuePair<int,string>(0, "Sunday"), 
                new KeyValuePair<int,string>(1, "Monday"), 
            };

            public IList<KeyValuePair<int, string>> FirstDayOfWeekOptions
            {
                get { return _formatFirstDay; }
            }

            /// <summary>
            /// The value lives in the current item of this list's default collection view, not in a
            /// field. The setter maps -1 to position 0, 0 to position 1 and any other value to 2,
            /// so 5 also selects Monday. No PropertyChanged is raised here.
            /// </summary>
            public int FisrtDayOfWeek
            {
                get { return ((KeyValuePair<int, string>)System.Windows.Data.CollectionViewSource.GetDefaultView(_formatFirstDay).CurrentItem).Key; }
                set { System.Windows.Data.CollectionViewSource.GetDefaultView(_formatFirstDay).MoveCurrentToPosition(value == -1 ? 0 : value == 0 ? 1 : 2); }
            }

            bool _formatChartsInBW;
            public bool DisplayChartsInBW
            {
                get { return _formatChartsInBW; }
                set { _formatChartsInBW = value; OnPropertyChanged("DisplayChartsInBW"); }
            }


            List<RoundingOption> _roundingOptions;
            public IList<RoundingOption> RoundingOptions
            {
                get { return _roundingOptions; }
            }
            RoundingOption _roundingDirection;
            public RoundingOption RoundingDirection
            {
                get { return _roundingDirection; }
                set { _roundingDirection = value; OnPropertyChanged("RoundingDirection"); }
            }

            /// <summary>
            /// Checked to be positive only by OkClick, and only when rounding is enabled.
            /// </summary>
            double _roundToMinutes;
            public double RoundToMinutes
            {
                get { return _roundToMinutes; }
                set { _roundToMinutes = value; OnPropertyChanged("RoundToMinutes"); }
            }

            double _ignoreUnderMinutes;
            public double IgnoreUnder
            {
                get { return _ignoreUnderMinutes; }
                set { _ignoreUnderMinutes = value; OnPropertyChanged("IgnoreUnder"); }
            }

            /// <summary>
            /// A load failure takes priority over a too-big image in ErrorMessage. Each flag raises
            /// a notification only when its value flips.
            /// </summary>
            bool _errorCantLoadImage;
            bool _errorImageTooBig;

            private void NotifyErrorMessage()
            {
                OnPropertyChanged("ErrorMessage");
            }

            /// <summary>
            /// Returns null when there is no error, so the bound message shows nothing.
            /// </summary>
            public string ErrorMessage
            {
                get
                {
                    if (_errorCantLoadImage) return "Can't load image";
                    if (_errorImageTooBig) return string.Format("Image too large, please use the Width and Height fields to resize it");
                    return null;
                }
            }
        }
    }
}
