/*
 * Holds page layout settings, defaulting to an A4 sheet, 48-unit margins and the default printer,
 * and converts them to and from semicolon-separated key=value text. ToString writes every setting
 * using the invariant culture. Parse starts from the defaults and overwrites only the keys it
 * recognises, so text written by ToString reads back to the same values and unknown keys are
 * skipped.
 */
using System;
using System.Globalization;
using System.Windows;

namespace LorriNo.Wpf.Reports.UI
{
    /// <summary>
    /// How reports are laid on paper; sizes in WPF units (1/96 inch). ToString and Parse give a
    /// culture-invariant text for storing.
    /// </summary>
    public class PageSettings
    {
        /// <summary>
        /// The default paper, and the one the page setup dialog calls A4.
        /// </summary>
        public static readonly Size A4 = new Size(8.27 * 96, 11.69 * 96);

        private Thickness _margin = new Thickness(48);
        private bool _landscape;
        private bool _showPrintDialogBeforePreview;
        private bool _useDefaultPrinter = true;
        /// <summary>
        /// Landscape is kept as a separate flag; nothing here swaps the paper's width and height.
        /// </summary>
        private Size _paperSize = A4;

        public Thickness Margin
        {
            get { return _margin; }
            set { _margin = value; }
        }

        public bool Landscape
        {
            get { return _landscape; }
            set { _landscape = value; }
        }

        public bool ShowPrintDialogBeforePreview
        {
            get { return _showPrintDialogBeforePreview; }
            set { _showPrintDialogBeforePreview = value; }
        }

        public bool UseDefaultPrinter
        {
            get { return _useDefaultPrinter; }
            set { _useDefaultPrinter = value; }
        }

        public Size PaperSize
        {
            get { return _paperSize; }
            set { _paperSize = value; }
        }

        public override string ToString()
        {
            // Defaults give text starting
            // "Margin=48,48,48,48;Landscape=False;ShowPrintDialogBeforePreview=False;UseDefaultPrinter=True;PaperSize=",
            // and Boolean.Parse reads the True/False back.
            return String.Format(CultureInfo.InvariantCulture,
                "Margin={0},{1},{2},{3};Landscape={4};ShowPrintDialogBeforePreview={5};UseDefaultPrinter={6};PaperSize={7},{8}",
                Margin.Left, Margin.Top, Margin.Right, Margin.Bottom, Landscape, ShowPrintDialogBeforePreview,
                UseDefaultPrinter, PaperSize.Width, PaperSize.Height);
        }

        /// <summary>
        /// Settings missing from the text, or from an empty text, keep their defaults.
        /// </summary>
        public static PageSettings Parse(string text)
        {
            PageSettings settings = new PageSettings();
            foreach (string entry in (text ?? String.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An entry with no '=' or with more than one is skipped.
                string[] pair = entry.Split('=');
                if (pair.Length != 2)
                    continue;
                // Margin needs four numbers and PaperSize two; fewer throw
                // IndexOutOfRangeException, and a malformed number or boolean makes Double.Parse
                // or Boolean.Parse throw FormatException.
                string[] numbers = pair[1].Split(',');
                switch (pair[0])
                {
                    case "Margin":
                        settings.Margin = new Thickness(Number(numbers[0]), Number(numbers[1]), Number(numbers[2]), Number(numbers[3]));
                        break;
                    case "Landscape":
                        settings.Landscape = Boolean.Parse(pair[1]);
                        break;
                    case "ShowPrintDialogBeforePreview":
                        settings.ShowPrintDialogBeforePreview = Boolean.Parse(pair[1]);
                        break;
                    case "UseDefaultPrinter":
                        settings.UseDefaultPrinter = Boolean.Parse(pair[1]);
                        break;
                    case "PaperSize":
                        settings.PaperSize = new Size(Number(numbers[0]), Number(numbers[1]));
                        break;
                }
            }
            return settings;
        }

        /// <summary>
        /// The invariant culture matches ToString, so a comma decimal separator in the user's
        /// culture can't clash with the commas between numbers.
        /// </summary>
        private static double Number(string text)
        {
            return Double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
