/*
 * Code-behind for the page setup dialog. LoadFromSettings fills the controls from a PageSettings,
 * showing margins in inches in the current culture, and SaveToSettings builds a new PageSettings
 * back from them. Once the window has loaded, each control change enables or disables the paper
 * list and re-renders the preview. It does this by writing the current values into the shared
 * controller's PageSetting and refreshing the preview control. With ToRender set, LoadFromSettings
 * has to run before the window loads, because SaveToSettings casts the selected paper item and
 * fails when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace LorriNo.Wpf.Reports.UI
{
    /// <summary>
    /// Edits page settings with a live preview of the report's first page.
    /// </summary>
    public partial class PageSetup : Window
    {
        private const double Inch = 96;

        private readonly PrintingUIController _controller;
        /// <summary>
        /// Paper sizes in portrait orientation, in WPF units. The list belongs to this instance, so
        /// an added "Custom" entry stays with this dialog.
        /// </summary>
        private readonly List<KeyValuePair<string, Size>> _papers = new List<KeyValuePair<string, Size>>
        {
            new KeyValuePair<string, Size>("A4", PageSettings.A4),
            new KeyValuePair<string, Size>("A5", new Size(5.83 * Inch, 8.27 * Inch)),
            new KeyValuePair<string, Size>("Letter", new Size(8.5 * Inch, 11 * Inch)),
            new KeyValuePair<string, Size>("Legal", new Size(8.5 * Inch, 14 * Inch))
        };
        /// <summary>
        /// Set by Window_Loaded; keeps Changed from refreshing the preview before then, e.g. while
        /// LoadFromSettings sets the controls.
        /// </summary>
        private bool _loaded;

        public PageSetup(PrintingUIController controller)
        {
            InitializeComponent();
            _controller = controller;
        }

        public IRendererSource ToRender { get; set; }

        public void LoadFromSettings(PageSettings settings)
        {
            // A paper matches when both sides differ by less than one unit (1/96 inch), so sizes
            // that went through rounding still match. With no match, a "Custom" entry holding the
            // saved size is added.
            int paper = _papers.FindIndex(p => Math.Abs(p.Value.Width - settings.PaperSize.Width) < 1 && Math.Abs(p.Value.Height - settings.PaperSize.Height) < 1);
            if (paper < 0)
            {
                _papers.Add(new KeyValuePair<string, Size>("Custom", settings.PaperSize));
                paper = _papers.Count - 1;
            }
            _paper.ItemsSource = _papers;
            _paper.SelectedIndex = paper;
            _useDefaultPrinter.IsChecked = settings.UseDefaultPrinter;
            _landscape.IsChecked = settings.Landscape;
            _portrait.IsChecked = !settings.Landscape;
            _left.Text = ToInches(settings.Margin.Left);
            _top.Text = ToInches(settings.Margin.Top);
            _right.Text = ToInches(settings.Margin.Right);
            _bottom.Text = ToInches(settings.Margin.Bottom);
            _showPrintDialog.IsChecked = settings.ShowPrintDialogBeforePreview;
        }

        /// <summary>
        /// A new object: the one the dialog was loaded from is shared with the caller.
        /// </summary>
        public PageSettings SaveToSettings()
        {
            return new PageSettings
            {
                PaperSize = ((KeyValuePair<string, Size>)_paper.SelectedItem).Value,
                UseDefaultPrinter = _useDefaultPrinter.IsChecked == true,
                Landscape = _landscape.IsChecked == true,
                Margin = new Thickness(FromInches(_left.Text), FromInches(_top.Text), FromInches(_right.Text), FromInches(_bottom.Text)),
                ShowPrintDialogBeforePreview = _showPrintDialog.IsChecked == true
            };
        }

        private static string ToInches(double units)
        {
            // Example: 48 units gives "0.5"; at most two decimals are shown.
            return (units / Inch).ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A text that isn't a number of 0 or more inches counts as no margin.
        /// </summary>
        private static double FromInches(string text)
        {
            double inches;
            // Example: "1" gives 96 units, while "abc", "-1" and "0" give 0.
            return Double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out inches) && inches > 0 ? inches * Inch : 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;
            // While the default printer is used, the paper choice is disabled.
            _paper.IsEnabled = _useDefaultPrinter.IsChecked != true;
            RefreshPreview();
        }

        private void Changed(object sender, RoutedEventArgs e)
        {
            if (!_loaded)
                return;
            _paper.IsEnabled = _useDefaultPrinter.IsChecked != true;
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            if (ToRender == null)
                return;
            // The controller's PageSetting is overwritten on every change, so the preview follows
            // the values shown even before OK is pressed.
            _controller.PageSetting = SaveToSettings();
            _preview.Controller = _controller;
            _preview.ToRender = ToRender;
            _preview.Refresh();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
