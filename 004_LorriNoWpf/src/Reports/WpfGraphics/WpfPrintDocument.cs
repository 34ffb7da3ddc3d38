/*
 * Assembles a FixedDocument on a given dispatcher while pages are drawn on another thread.
 * OpenPage returns a WpfDrawingContext whose Close calls ClosePage. ClosePage freezes the page
 * drawing and queues it on the dispatcher to be wrapped in a FixedPage. The constructor queues the
 * document's creation first, and the pages, then Finished's callback, are queued after it at the
 * same priority. Because of this queueing, the document exists before any page is added, and the
 * callback sees every page. Canceled passes null to the callback instead.
 */
using System;
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Markup;

namespace LorriNo.Wpf.Reports.WpfGraphics
{
    public class WpfPrintDocument : IPrintDocument, IDrawingTarget
    {
        Dispatcher _documentDispatcher;

        FixedDocument _document;

        Action<FixedDocument> _useResult;

        Size _pageSize;

        Thickness _margin;

        public WpfPrintDocument(Size pageSize, Thickness margin, Dispatcher documentDispatcher, Action<FixedDocument> useResult)
        {
            _pageSize = pageSize;
            _margin = margin;
            _documentDispatcher = documentDispatcher;
            _useResult = useResult;

            // Creating the document on the dispatcher's thread gives the document and its pages
            // the same owning thread.
            _documentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<object>((dummy) => _document = new FixedDocument()), null);
        }

        void IDrawingTarget.ClosePage(Drawing drawing)
        {
            // Freezing lets a drawing recorded on the rendering thread be used on the dispatcher's
            // thread.
            drawing.Freeze();

            _documentDispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action<Drawing>((pageDrawing) =>
                    {
                        PageContent content = new PageContent();
                        content.Width = _pageSize.Width;
                        content.Height = _pageSize.Height;
                        FixedPage fp = new FixedPage();
                        fp.Width = _pageSize.Width;
                        fp.Height = _pageSize.Height;
                        DrawingImage di = new DrawingImage();
                        Image img = new Image();
                        di.Drawing = pageDrawing;
                        img.Source = di;
                        // Each page's content is one image of the page drawing, inset by the
                        // margin from the settings.
                        img.Margin = _margin;
                        fp.Children.Add(img);
                        ((IAddChild)content).AddChild(fp);
                        _document.Pages.Add(content);
                    }), drawing);
        }

        public IDrawingContext OpenPage()
        {
            return new WpfDrawingContext(this);
        }

        public void Finished()
        {
            _documentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<object>(dummy => _useResult(_document)), null);
        }


        public void Canceled()
        {
            // The callback is invoked with null as its argument, which callers treat as no
            // document.
            _documentDispatcher.BeginInvoke(DispatcherPriority.Normal, _useResult, null);

        }
    }
}
