/*
 * Converts a SolidColorBrush to and from text through ColorHelper for sync; Serialize casts its
 * argument to SolidColorBrush, so it accepts only that type.
 */
using LorriNo.Core.Sync;
using System.Windows.Media;

namespace LorriNo.Wpf.Sync
{
    public class ColorSyncSerializer : ISyncSerializer
    {
        string ISyncSerializer.Serialize(object src)
        {
            return LorriNo.Wpf.Basic.ColorHelper.ToString((SolidColorBrush)src);
        }

        object ISyncSerializer.Deserialize(string str)
        {
            return LorriNo.Wpf.Basic.ColorHelper.Parse(str);
        }
    }
}
