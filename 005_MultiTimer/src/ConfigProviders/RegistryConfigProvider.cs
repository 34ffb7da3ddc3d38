/*
 * Stores string settings under one registry path in both the current-user and local-machine hives.
 * Reads prefer a non-empty current-user value and fall back to the machine value. Writes go to the
 * current-user hive for the user locations. For the other locations, a write tries the machine
 * hive and deletes the user copy so that it cannot shadow the machine value. The allowExternal
 * argument is accepted but not used.
 */
namespace MultiTimer.ConfigProviders
{
    using Microsoft.Win32;

    internal class RegistryConfigProvider : IConfigProvider
    {
        /// <summary>
        /// The path is appended directly to the hive name, so it must start with a backslash;
        /// "\Software\X" becomes "HKEY_CURRENT_USER\Software\X".
        /// </summary>
        private string _registryPath;

        public RegistryConfigProvider(string registryPath)
        {
            _registryPath = registryPath;
        }

        public string ReadValue(string valueName, bool allowExternal)
        {
            // Registry.GetValue returns null when the key is missing and the given default when
            // only the value is missing. Either case, or an empty user value, leads to the machine
            // lookup.
            var result = (string)Registry.GetValue("HKEY_CURRENT_USER" + _registryPath, valueName, string.Empty);
            if (string.IsNullOrEmpty(result))
            {
                var machineValue = (string)Registry.GetValue("HKEY_LOCAL_MACHINE" + _registryPath, valueName, string.Empty);
                if (!string.IsNullOrEmpty(machineValue))
                    result = machineValue;
            }
            return result ?? string.Empty;
        }

        public void WriteValue(string valueName, string value, ConfigurationLocation location, bool allowExternal)
        {
            var current = ReadValue(valueName, allowExternal);
            // The write is skipped when the value equals the effective value, which may come from
            // the machine hive. In that case no user copy is written.
            if (value == current) return;

            if (location == ConfigurationLocation.AlwaysCurrentUser || location == ConfigurationLocation.CurrentUserThenLocalMachine)
            {
                Registry.SetValue("HKEY_CURRENT_USER" + _registryPath, valueName, value);
                return;
            }

            // Walks the path one segment at a time to open the user key writable; empty segments
            // from leading or doubled separators are skipped. userKey ends null if any segment is
            // missing. Each key opened on the way is closed once its child is open.
            RegistryKey userKey = Registry.CurrentUser;
            foreach (var part in _registryPath.Split('\\'))
            {
                if (part.Length > 0)
                {
                    RegistryKey parent = userKey;
                    userKey = userKey.OpenSubKey(part, true);
                    if (parent != Registry.CurrentUser) parent.Close();
                    if (userKey == null) break;
                }
            }

            try
            {
                // The user copy is deleted after a successful machine write because ReadValue
                // prefers the user hive. DeleteValue with false does not throw when the value is
                // absent.
                Registry.SetValue("HKEY_LOCAL_MACHINE" + _registryPath, valueName, value);
                if (userKey != null)
                    userKey.DeleteValue(valueName, false);
            }
            catch
            {
                // Only AlwaysLocalMachine passes a failed machine write on to the caller. Other
                // locations store the value for the current user instead.
                if (location == ConfigurationLocation.AlwaysLocalMachine)
                    throw;
                if (userKey != null)
                    userKey.SetValue(valueName, value);
                else
                    Registry.SetValue("HKEY_CURRENT_USER" + _registryPath, valueName, value);
            }
            finally
            {
                // Registry.CurrentUser itself is never closed; only subkeys opened by the walk are
                // closed.
                if (userKey != null && userKey != Registry.CurrentUser) userKey.Close();
            }
        }
    }
}
