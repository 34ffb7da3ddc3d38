namespace yaTimerSyncLib.Plugin
{
    /// <summary>
    /// a marker interface for plugins that do their start-up work when the container builds them
    /// </summary>
    public interface IInitializePlugin
    {
    }
}
