/*
 * Groups a plugin's first and last version, application version, system name and plugin type, each
 * read through a private getter over a private field.
 */
using System;

namespace yaTimerSyncLib
{
    public class PluginDescription
    {
        string FirstVersion
        {
            get { return _firstVersion; }
        }

        string LastVersion
        {
            get { return _lastVersion; }
        }
        string ApplicationVersion
        {
            get { return _applicationVersion; }
        }

        string SystemName
        {
            get { return _systemName; }
        }

        Type PluginType
        {
            get { return _pluginType; }
        }


        private string _firstVersion;
        private string _lastVersion;
        private string _applicationVersion;
        private string _systemName;
        private Type _pluginType;
    }
}
