/*
 * Draws a picture loaded from the Source string. It measures as the image's own size and stretches
 * the image into whatever area it is rendered in. GetImageSource is called again on every measure
 * and every render, and any loading failure draws nothing instead of stopping the report.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;

namespace LorriNo.Wpf.Reports.Components
{
	public class Image : ReportVisual
	{
		private string _source;

		public string Source
		{
			get { return _source; }
			set { _source = value; }
		}

		/// <summary>
		/// Thread-static, so each thread sets its own loader; when one is set, it replaces the
		/// default load of Source as an absolute URI into a BitmapImage.
		/// </summary>
		[ThreadStatic]
		public static Converter<string, ImageSource> CustomImageLoader;

		private ImageSource GetImageSource()
		{
			try
			{
				if (string.IsNullOrEmpty(_source))
					return null;
				if (CustomImageLoader != null)
					return CustomImageLoader(_source);
				// A relative or malformed Source throws here and, like any loader exception, ends
				// in a null result.
				return new BitmapImage(new Uri(_source, UriKind.Absolute));
			}
			catch(Exception e)
			{
				// make this a silent fail, because when attempting to 
				// display a database loaded image on a mobile device, loading the image shouldn't
				// stop the report from being displayed
				return null;
			}
		}

		public override Size MeasureCore(double maxWidth)
		{
			var imgSrc = GetImageSource();
			if (imgSrc == null)
				return new Size(0, 0);
			return new Size(imgSrc.Width, imgSrc.Height);
		}

		public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
		{
			var imgSrc = GetImageSource();
			if (imgSrc == null)
				return drawingArea.Size;
			dc.DrawImage(imgSrc, drawingArea);
			return drawingArea.Size;
		}

		protected override void DataBindChildren()
		{
		}
		public override bool HasMoreData
		{
			get { return false; }
		}

        public override bool RenderAnyway
		{
			get { return false; }
		}
	}
}
