/*
 * Lets code ask for a screen to be closed without knowing what hosts it.
 */
namespace LorriNo.Wpf.Framework
{
    public interface IScreenCoordinator
    {
        void Close(object screen);
    }
}
