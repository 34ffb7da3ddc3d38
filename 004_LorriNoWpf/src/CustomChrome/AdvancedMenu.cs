using System.Windows.Controls;

namespace LorriNo.Wpf.CustomChrome
{
    /// <summary>
    /// The application menu of an AdvancedWindow; the program fills it with its MenuItems.
    /// </summary>
    public class AdvancedMenu : ContextMenu
    {
    }
}
