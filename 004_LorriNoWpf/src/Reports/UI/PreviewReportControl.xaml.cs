/*
 * Shows a report's first page as an image inside a user control: Refresh runs a new printing
 * controller against the control render target and puts the first page drawing into the Image
 * element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorriNo.Wpf.Reports.UI
{
    /// <summary>
    /// Interaction logic for PreviewReportControl.xaml
    /// </summary>
    public partial class PreviewReportControl : UserControl
    {
        public PreviewReportControl()
        {
            InitializeComponent();
        }

        public IRendererSource ToRender { get; set; }
        public PrintingUIController Controller { get; set; }

        public void Refresh()
        {
            var controller = new PrintingUIController(null);
            if (Controller != null && !string.IsNullOrEmpty(Controller.CurrentPageSetup))
            {
                controller.CurrentPageSetup = Controller.CurrentPageSetup;
            }

            controller.ProcessFirstPage = d => Image.Source = new DrawingImage(d);
            // The root visual is cast to Window, so the control must be shown inside a Window when
            // Refresh runs.
            controller.Print((Window)PresentationSource.FromVisual(this).RootVisual, ToRender, PrintingUIController.RenderTarget.Control);
        }
    }
}
