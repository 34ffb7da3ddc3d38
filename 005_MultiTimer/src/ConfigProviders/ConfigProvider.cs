/*
 * Reads and writes named string settings; writes take a ConfigurationLocation that picks
 * machine-wide storage, per-user storage or an ordered fallback between them.
 */
using System.Configuration;

namespace MultiTimer.ConfigProviders
{
    public enum ConfigurationLocation { AlwaysLocalMachine, AlwaysCurrentUser, LocalMachineThenCurrentUser, CurrentUserThenLocalMachine }

    public interface IConfigProvider
    {
        string ReadValue(string valueName, bool allowExternal);
        void WriteValue(string valueName, string value, ConfigurationLocation location, bool allowExternal);
    }
}
