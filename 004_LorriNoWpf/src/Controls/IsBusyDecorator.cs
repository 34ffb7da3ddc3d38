/*
 * Wraps one child so that, while IsBusy is true, the child is disabled and a ring of eight gray
 * dots is drawn at the decorator's center with a rotate animation. Clearing IsBusy re-enables the
 * child, and the next render draws nothing extra.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorriNo.Wpf.Controls
{
    public class IsBusyDecorator : Decorator
    {
        /// <summary>
        /// AffectsRender makes each change re-run OnRender, so the dots appear or vanish, and the
        /// callback then syncs the child's IsEnabled.
        /// </summary>
        public static DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(IsBusyDecorator),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (s, ea) => ((IsBusyDecorator)s).IsBusyChanged(ea)));

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        void IsBusyChanged(DependencyPropertyChangedEventArgs ea)
        {
            if (Child != null)
                Child.IsEnabled = !IsBusy;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (IsBusy)
            {
                double x = ActualWidth / 2;
                double y = ActualHeight / 2;

                DrawingGroup dg = new DrawingGroup();

                double R = 30;
                double r = 10;
                int sectors = 8;

                RotateTransform rt = new RotateTransform();
                // Dots sit every 45 degrees (PI/4 * i) on a ring of radius R around the center and
                // darken as i grows: i=0 gives 255, i=4 gives 127, i=7 gives 31.
                for (double i = 0; i < sectors; i++)
                {
                    byte col = (byte)((1 - i / 8) * 255);
                    dg.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(255, col, col, col)), null,
                        new EllipseGeometry(new Point(x + R * Math.Cos(Math.PI / 4 * i), y + R * Math.Sin(Math.PI / 4 * i)), r, r)));
                }

                // Pivoting at the computed center spins the ring in place rather than around the
                // top-left corner.
                rt.CenterX = x;
                rt.CenterY = y;

                rt.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.5)))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });

                dg.Transform = rt;

                drawingContext.DrawDrawing(dg);
            }
        }
    }
}
