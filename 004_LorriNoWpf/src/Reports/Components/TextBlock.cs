/*
 * Draws text either as a single line cut to fit its area or, when Multiline is set, as lines split
 * on line breaks that can continue on the next page. Setting Text splits it into lines once and
 * drops carriage returns. Multiline measuring and rendering start from a line index stored against
 * that line array, so the next page begins with the first line that did not fit. Single-line text
 * is shortened one character at a time until it fits the width and is placed by Align and VAlign.
 * Because a multiline block is RenderAnyway, parents that split content give it their leftover
 * space.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Renderer;

namespace LorriNo.Wpf.Reports.Components
{
    public class TextBlock : ReportVisual
    {
        private string _text = string.Empty;
        private HorizontalAlignment _align;
        private VerticalAlignment _vAlign;
        private bool _multiline;
        /// <summary>
        /// Starts as one empty line.
        /// </summary>
        private string[] _lines = { string.Empty };

        public string Text 
        {
            get { return _text; }
            set 
            {
                _text = value;
                // Each new Text creates a new array, and since positions are keyed by that array,
                // new text starts from its first line; "a\r\nb" becomes { "a", "b" }.
                _lines = _text.Replace("\r","").Split('\n');
            }
        }

        public HorizontalAlignment Align
        {
            get { return _align; }
            set { _align = value; }
        }

        public VerticalAlignment VAlign
        {
            get { return _vAlign; }
            set { _vAlign = value; }
        }

        public bool Multiline
        {
            get { return _multiline; }
            set { _multiline = value; }
        }

        public override Size MeasureCore(double maxWidth)
        {
            if (_multiline)
            {
                int pos = GetDataContextPosition(this, _lines);
                if (_lines.Length == 0)
                {
                    return new Size(0, 0);
                }
                Size result = new Size(0, 0);
                // Each remaining line is measured wrapped to maxWidth; the heights are added and
                // the width is that of the widest line.
                for (int i = pos; i < _lines.Length; i++)
                {
                    FormattedText formattedText = MeasureLine(_lines[i], maxWidth);
                    result.Height += formattedText.Height;
                    result.Width = Math.Max(result.Width, formattedText.Width);
                }
                return result;
            }
            else
            {
                // Single-line size is the whole text formatted with no width limit, so long text
                // can measure wider than the area it is later clipped to.
                FormattedText formattedText = new FormattedText(_text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                new Typeface(FontName),
                TextSize,
                TextBrush);
                formattedText.SetFontWeight(FontWeight);

                if (_multiline)
                    formattedText.MaxTextWidth = maxWidth;
                else
                    formattedText.MaxLineCount = 1;

                return new Size(formattedText.Width, formattedText.Height);
            }
        }

        private FormattedText MeasureLine(string text, double maxWidth)
        {
            FormattedText formattedText = new FormattedText(text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                new Typeface(FontName),
                TextSize,
                TextBrush);
            formattedText.SetFontWeight(FontWeight);

            // Wrapping at maxWidth means one text line can take several visual lines, and its
            // Height covers all of them.
            formattedText.MaxTextWidth = maxWidth;

            return formattedText;
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            if (_multiline)
            {
                int pos = GetDataContextPosition(this, _lines);
                double height = 0;
                double maxWidth = 0;
                for (; pos < _lines.Length; pos++)
                {
                    if (!ReportProgress((100 * pos) / _lines.Length))
                        throw new CancelRenderException();
                    FormattedText formattedText = MeasureLine(_lines[pos], drawingArea.Width);
                    // A line that does not fully fit, within a 0.1 tolerance, ends the loop with
                    // pos still on it, so it becomes the first line on the next page.
                    if (formattedText.Height + height > drawingArea.Height + 0.1)
                        break;

                    maxWidth = Math.Max(maxWidth, formattedText.Width);
                    RenderLine(_lines[pos], dc, new Rect(drawingArea.X, drawingArea.Y + height,
                        drawingArea.Width, drawingArea.Height - height));
                    height += formattedText.Height;
                }

                // Saved even when every line fit, which makes HasMoreData false.
                SetDataContextPosition(this, _lines, pos);
                return new Size(maxWidth, height);
            }
            else
            {
                RenderLine(_text, dc, drawingArea);
                return drawingArea.Size;
            }
        }

        private void RenderLine(string text, IDrawingContext dc, Rect drawingArea)
        {
            // The added space is removed on the first pass, so the loop first tries the whole text
            // and then drops one trailing character at a time until the width is within the area
            // width plus 0.5.
            string editText = text + " ";

            FormattedText formattedText = null;
            do
            {
                editText = editText.Substring(0, editText.Length - 1);
                formattedText = new FormattedText(
                editText,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontName),
                TextSize,
                TextBrush);

                formattedText.SetFontWeight(FontWeight);

                if (_multiline)
                    formattedText.MaxTextWidth = drawingArea.Width;
                else
                    formattedText.MaxLineCount = 1;
            }
            while (editText.Length > 0 &&  formattedText.Width > drawingArea.Width + 0.5);

            // Text that cannot fit even one character draws nothing.
            if (editText.Length == 0)
                return;

            // Any alignment other than Left or Right is centred horizontally, and any other than
            // Top or Bottom is centred vertically. With a 100-wide area and 40-wide text, Right
            // draws at Left + 60 and centring draws at Left + 30.
            dc.DrawText(formattedText, 
                new Point(
                    _align == HorizontalAlignment.Left 
                        ? drawingArea.Left : (
                            _align == HorizontalAlignment.Right 
                            ? drawingArea.Right - formattedText.Width 
                            : drawingArea.Left + (drawingArea.Width - formattedText.Width) / 2),
                    _vAlign == VerticalAlignment.Top
                        ? drawingArea.Top : (
                            _vAlign == VerticalAlignment.Bottom 
                            ? drawingArea.Bottom - formattedText.Height 
                            : drawingArea.Top + (drawingArea.Height - formattedText.Height) / 2)
                ));
        }

        protected override void DataBindChildren()
        {
            //nothing to do
        }

        public override bool HasMoreData
        {
            get 
            {
                // True while the saved line index is short of the line count; only multiline
                // rendering advances that index.
                int pos = GetDataContextPosition(this, _lines);
                return pos < _lines.Length; 
            }
        }

        public override bool RenderAnyway
        {
            // Only multiline text can be split across pages, so only it asks to be drawn in
            // leftover space.
            get { return _multiline; }
        }
    }
}
