/*
 * Win32 and DWM helpers for WPF windows: clearing or adding window style bits, extending the glass
 * frame into the client area, clipping a window or popup to a rounded rectangle, and a depth-first
 * search of the visual tree by DataContext. The native calls need the window's handle, so they
 * must run after the window has one, for example once it is shown. Sizes given in WPF units are
 * scaled by the device DPI from GetDpi before they go to native code.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls.Primitives;


namespace MultiTimer
{
    internal class WpfHelper
    {
        /// <summary>
        /// Tri-state test for DfsSearch: null means keep looking below this node, true means this
        /// node is the answer, and false means skip this node and everything under it.
        /// </summary>
        private delegate bool? SearchFunc(DependencyObject toCheck);

        private abstract class NativeMethods
        {
            /// <summary>
            /// Field order must stay Left, Right, Top, Bottom to match the native MARGINS layout
            /// that DwmExtendFrameIntoClientArea reads.
            /// </summary>
            public struct MARGINS
            {
                public int Left;
                public int Right;
                public int Top;
                public int Bottom;
            }

            public const int GWL_STYLE = -16;
            public const uint WS_MINIMIZEBOX = 0x00020000;
            public const uint WS_MAXIMIZEBOX = 0x00010000;
            public const uint WS_BORDER = 0x00800000;

            [DllImport("user32.dll")]
            public static extern uint GetWindowLong(IntPtr hwnd, int index);

            [DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

            [DllImport("dwmapi.dll")]
            public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

            /// <summary>
            /// PreserveSig = false makes a failing HRESULT throw instead of being returned, and the
            /// bool out value becomes the return value.
            /// </summary>
            [DllImport("dwmapi.dll", PreserveSig = false)]
            public static extern bool DwmIsCompositionEnabled();

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

            [DllImport("user32.dll")]
            public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, int bRedraw);
        }

        private static void RemoveWindowStyle(Window win, uint toRemove)
        {
            IntPtr hWnd = new WindowInteropHelper(win).Handle;

            uint style = NativeMethods.GetWindowLong(hWnd, NativeMethods.GWL_STYLE);

            // 0xffffffff ^ toRemove is the bitwise complement of the mask, so only the given bits
            // are cleared: removing 0x00020000 leaves every other style bit as it was.
            style = style & (0xffffffff ^ toRemove);

            NativeMethods.SetWindowLong(hWnd, NativeMethods.GWL_STYLE, style);
        }

        private static void SetWindowStyle(Window win, uint toAdd)
        {
            IntPtr hWnd = new WindowInteropHelper(win).Handle;

            uint style = NativeMethods.GetWindowLong(hWnd, NativeMethods.GWL_STYLE);

            style = style | toAdd;

            NativeMethods.SetWindowLong(hWnd, NativeMethods.GWL_STYLE, style);
        }

        public static void RemoveMin(Window win)
        {
            RemoveWindowStyle(win, NativeMethods.WS_MINIMIZEBOX);
        }

        public static void RemoveMinMax(Window win)
        {
            RemoveWindowStyle(win, NativeMethods.WS_MINIMIZEBOX | NativeMethods.WS_MAXIMIZEBOX);
        }

        /// <summary>
        /// Elements whose DataContext is null or the same as root's are searched through. The first
        /// element below with a different DataContext is either the match or, if it holds something
        /// else, skipped with its subtree. Compares by reference, and returns null when nothing
        /// matches.
        /// </summary>
        public static FrameworkElement FindChildByDataContext(FrameworkElement root, object dataToLookFor)
        {
            object dataToIgnore = root.DataContext;

            DependencyObject retVal;
            DfsSearch(root,
                delegate(DependencyObject toCheck)
                {
                    object dc = ((FrameworkElement) toCheck).DataContext;
                    if (dc == null || dc == dataToIgnore)
                        return null;

                    return dc == dataToLookFor;
                },
                out retVal);

            return (FrameworkElement)retVal;
        }

        /// <summary>
        /// Stops at the first true and passes it up unchanged. A false from a child prunes only
        /// that child's branch, and the loop moves on to its siblings; result is set only on the
        /// node that returned true.
        /// </summary>
        private static bool? DfsSearch(DependencyObject node, SearchFunc func, out DependencyObject result)
        {
            result = null;

            bool? resultValid = func(node);
            if (resultValid == null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < childrenCount; i++)
                {
                    resultValid = DfsSearch(VisualTreeHelper.GetChild(node, i), func, out result);

                    if (resultValid != null && resultValid.Value)
                        return true;
                }

                return null;
            }

            if (resultValid.Value)
                result = node;

            return resultValid;
        }

        public static void ExtendGlass(Window win, Thickness margin)
        {
            // Needs OS major version 6 or later and desktop composition turned on; otherwise it
            // does nothing and the window keeps its background.
            if (Environment.OSVersion.Version.Major >= 6
                && NativeMethods.DwmIsCompositionEnabled())
            {
                IntPtr hwnd = new WindowInteropHelper(win).Handle;
                // Both the WPF background and, below, the HWND composition target are made fully
                // transparent so the glass drawn by DWM shows through.
                win.Background = Brushes.Transparent;

                Size dpi = GetDpi(hwnd);
                // Example: at 144 DPI a 10-unit margin becomes 15 pixels.
                NativeMethods.MARGINS margins = new NativeMethods.MARGINS
                {
                    Left = (int)FromWpfUnitsX(margin.Left, dpi),
                    Right = (int)FromWpfUnitsX(margin.Right, dpi),
                    Top = (int)FromWpfUnitsY(margin.Top, dpi),
                    Bottom = (int)FromWpfUnitsY(margin.Bottom, dpi)
                };

                HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);
                int retVal = NativeMethods.DwmExtendFrameIntoClientArea(hwnd, ref margins);
            }

        }

        private static double FromWpfUnitsX(double width, Size dpi)
        {
            // WPF units are 1/96 inch, so scaling by dpi/96 gives device pixels; at 96 DPI values
            // pass through unchanged.
            return width * (dpi.Width / 96.0);
        }

        private static double FromWpfUnitsY(double height, Size dpi)
        {
            return height * (dpi.Height / 96.0);
        }

        private static Size GetDpi(IntPtr hwnd)
        {
            // The Graphics object is disposed straight after DpiX and DpiY are read.
            using (var g = System.Drawing.Graphics.FromHwnd(hwnd))
                return new Size(g.DpiX, g.DpiY);
        }

        /// <summary>
        /// The region is built in device pixels: the window's actual size goes through the
        /// composition target's TransformToDevice, the radius goes through GetDpi, and +1 extends
        /// the region one pixel past the measured size.
        /// </summary>
        public static void SetRoundedCorners(Window win, double radius)
        {
            IntPtr hwnd = new WindowInteropHelper(win).Handle;
            PresentationSource source = PresentationSource.FromVisual(win);
            Point size = source.CompositionTarget.TransformToDevice.Transform(new Point(win.ActualWidth, win.ActualHeight));

            Size dpi = GetDpi(hwnd);
            // The last two values are the width and height of the corner ellipse. The region
            // handle is not freed here, because after SetWindowRgn succeeds the system owns it.
            IntPtr hRgn = NativeMethods.CreateRoundRectRgn(0, 0, (int)size.X + 1, (int)size.Y + 1,
                    (int)FromWpfUnitsX(radius, dpi), (int)FromWpfUnitsY(radius, dpi));
            // A nonzero redraw flag repaints the window in its new shape at once.
            NativeMethods.SetWindowRgn(hwnd, hRgn, 1 /* TRUE */);
        }

        /// <summary>
        /// Adds WS_BORDER, the thin-line border style, to the existing style bits.
        /// </summary>
        public static void SetThinBorder(Window win)
        {
            SetWindowStyle(win, NativeMethods.WS_BORDER);
        }

        /// <summary>
        /// Needs the popup to be open so its child is hosted in an HwndSource; the region is sized
        /// from the child's render size.
        /// </summary>
        public static void SetRoundedCorners(Popup win, double radius)
        {
            HwndSource source = (HwndSource)PresentationSource.FromVisual(win.Child);
            IntPtr hwnd = source.Handle;

            Point size = source.CompositionTarget.TransformToDevice.Transform(new Point(win.Child.RenderSize.Width, win.Child.RenderSize.Height));

            Size dpi = GetDpi(hwnd);
            IntPtr hRgn = NativeMethods.CreateRoundRectRgn(0, 0, (int)size.X + 1, (int)size.Y + 1,
                    (int)FromWpfUnitsX(radius, dpi), (int)FromWpfUnitsY(radius, dpi));
            NativeMethods.SetWindowRgn(hwnd, hRgn, 1 /* TRUE */);
        }
    }
}
