using System.Windows.Media;

namespace LorriNo.Wpf.Reports.Components
{
    /// <summary>
    /// Distinct colours for chart slices, repeating after the last one.
    /// </summary>
    public static class AutoColorPallete
    {
        private static readonly Color[] _colors =
        {
            Colors.SteelBlue, Colors.Orange, Colors.ForestGreen, Colors.Firebrick, Colors.MediumPurple,
            Colors.SaddleBrown, Colors.HotPink, Colors.Gray, Colors.Olive, Colors.DarkCyan
        };

        public static Color GetColor(int index)
        {
            return _colors[index % _colors.Length];
        }
    }
}
