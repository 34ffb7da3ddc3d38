/*
 * A Frame with no border, carrying an integer Select value.
 */
using System.Windows.Media;

namespace LorriNo.Wpf.Reports.Components
{
	public class Case : Frame
	{
		public int Select { get; set; }

		public Case()
		{
			Color = Brushes.Transparent;
			Thickness = 0;
		}
	}
}
