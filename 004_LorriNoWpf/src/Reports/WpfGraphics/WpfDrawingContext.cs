/*
 * Records the drawing commands for one page into a DrawingVisual. Each draw, push and pop method
 * forwards unchanged to the DrawingContext opened in the constructor. Close seals that recording
 * and hands the finished Drawing to the owning IDrawingTarget. The required order is construct,
 * then draw, push and pop, then Close once, and the object must be used on the thread that created
 * it.
 */
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;


namespace LorriNo.Wpf.Reports.WpfGraphics
{
    class WpfDrawingContext : IDrawingContext
    {
        /// <summary>
        /// Receives the finished page drawing when Close is called.
        /// </summary>
        IDrawingTarget _owner;

        /// <summary>
        /// Its Drawing holds the recorded content only after the context is closed.
        /// </summary>
        DrawingVisual _drawing;

        /// <summary>
        /// Opened once in the constructor, so every call on this object records into the same page.
        /// </summary>
        DrawingContext _innerObj;

        public WpfDrawingContext(IDrawingTarget owner)
        {
            _owner = owner;
            _drawing = new DrawingVisual();
            _innerObj = _drawing.RenderOpen();
        }

        public void DrawText(FormattedText formattedText, Point origin)
        {
            _innerObj.DrawText(formattedText, origin);
        }

        public void Close()
        {
            // The context is closed before the Drawing is read, so the owner receives the complete
            // recording.
            _innerObj.Close();
            _owner.ClosePage(_drawing.Drawing);
        }

        public void DrawLine(Pen pen, Point point0, Point point1)
        {
            _innerObj.DrawLine(pen, point0, point1);
        }

        public void DrawLine(Pen pen, Point point0, AnimationClock point0Animations, Point point1, AnimationClock point1Animations)
        {
            _innerObj.DrawLine(pen, point0, point0Animations, point1, point1Animations);
        }

        public void DrawRectangle(Brush brush, Pen pen, Rect rectangle)
        {
            _innerObj.DrawRectangle(brush, pen, rectangle);
        }

        public void DrawRectangle(Brush brush, Pen pen, Rect rectangle, AnimationClock rectangleAnimations)
        {
            _innerObj.DrawRectangle(brush, pen, rectangle, rectangleAnimations);
        }

        public void DrawRoundedRectangle(Brush brush, Pen pen, Rect rectangle, double radiusX, double radiusY)
        {
            _innerObj.DrawRoundedRectangle(brush, pen, rectangle, radiusX, radiusY);
        }

        public void DrawRoundedRectangle(Brush brush, Pen pen, Rect rectangle, AnimationClock rectangleAnimations, double radiusX, AnimationClock radiusXAnimations, double radiusY, AnimationClock radiusYAnimations)
        {
            _innerObj.DrawRoundedRectangle(brush, pen, rectangle, rectangleAnimations, radiusX, radiusXAnimations, radiusY, radiusYAnimations);
        }

        public void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY)
        {
            _innerObj.DrawEllipse(brush, pen, center, radiusX, radiusY);
        }

        public void DrawEllipse(Brush brush, Pen pen, Point center, AnimationClock centerAnimations, double radiusX, AnimationClock radiusXAnimations, double radiusY, AnimationClock radiusYAnimations)
        {
            _innerObj.DrawEllipse(brush, pen, center, centerAnimations, radiusX, radiusXAnimations, radiusY, radiusYAnimations);
        }

        public void DrawGeometry(Brush brush, Pen pen, Geometry geometry)
        {
            _innerObj.DrawGeometry(brush, pen, geometry);
        }

        public void DrawImage(ImageSource imageSource, Rect rectangle)
        {
            _innerObj.DrawImage(imageSource, rectangle);
        }

        public void DrawImage(ImageSource imageSource, Rect rectangle, AnimationClock rectangleAnimations)
        {
            _innerObj.DrawImage(imageSource, rectangle, rectangleAnimations);
        }

        public void DrawGlyphRun(Brush foregroundBrush, GlyphRun glyphRun)
        {
            _innerObj.DrawGlyphRun(foregroundBrush, glyphRun);
        }

        public void DrawDrawing(Drawing drawing)
        {
            _innerObj.DrawDrawing(drawing);
        }

        public void DrawVideo(System.Windows.Media.MediaPlayer player, Rect rectangle)
        {
            _innerObj.DrawVideo(player, rectangle);
        }

        public void DrawVideo(System.Windows.Media.MediaPlayer player, Rect rectangle, AnimationClock rectangleAnimations)
        {
            _innerObj.DrawVideo(player, rectangle, rectangleAnimations);
        }

        /// <summary>
        /// Each Push call must be matched by a later Pop, and Pop undoes the most recent Push.
        /// </summary>
        public void PushClip(Geometry clipGeometry)
        {
            _innerObj.PushClip(clipGeometry);
        }

        public void PushOpacityMask(Brush opacityMask)
        {
            _innerObj.PushOpacityMask(opacityMask);
        }

        public void PushOpacity(double opacity)
        {
            _innerObj.PushOpacity(opacity);
        }

        public void PushOpacity(double opacity, AnimationClock opacityAnimations)
        {
            _innerObj.PushOpacity(opacity, opacityAnimations);
        }

        public void PushTransform(Transform transform)
        {
            _innerObj.PushTransform(transform);
        }

        public void PushGuidelineSet(GuidelineSet guidelines)
        {
            _innerObj.PushGuidelineSet(guidelines);
        }

        public void PushEffect(BitmapEffect effect, BitmapEffectInput effectInput)
        {
            _innerObj.PushEffect(effect, effectInput);
        }

        public void Pop()
        {
            _innerObj.Pop();
        }

        /// <summary>
        /// These forward to the context's dispatcher, so access checks refer to the thread that
        /// created this page context.
        /// </summary>
        public bool CheckAccess()
        {
            return _innerObj.CheckAccess();
        }

        public void VerifyAccess()
        {
            _innerObj.VerifyAccess();
        }

        public Dispatcher Dispatcher
        {
            get { return _innerObj.Dispatcher; }
        }
    }
}
