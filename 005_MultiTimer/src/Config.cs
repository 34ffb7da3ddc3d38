/*
 * Declares two attributes and two exception types for configuration versioning: one attribute
 * records a current and earliest version on a class, the other records a position and the version
 * range of a property. The two exceptions carry no message or data and report a configuration that
 * is too new or too old.
 */
using System;
using System.Resources;

namespace MultiTimer
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationVersionAttribute:Attribute
    {
        public readonly int CurrentVersion;
        public readonly int EarliestVersion;
        public ConfigurationVersionAttribute(int currentVersion, int earliestVersion)
        {
            CurrentVersion = currentVersion;
            EarliestVersion = earliestVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationPropertyAttribute : Attribute
    {
        public readonly int Position;
        public readonly int FirstVersion;
        /// <summary>
        /// Null means the property has no last version; the constructor maps the default of -1 to
        /// null.
        /// </summary>
        public readonly int? LastVersion;
        public ConfigurationPropertyAttribute(int position, int firstVersion = 0, int lastVersion = -1)
        {
            this.Position = position;
            this.FirstVersion = firstVersion;
            // With the default of -1 LastVersion becomes null, while any other value, 0 included,
            // is kept as given.
            this.LastVersion = lastVersion == -1 ? (int?)null : lastVersion;
        }
    }

    public class ConfigurationTooNewException:Exception
    {
        public ConfigurationTooNewException()
            : base()
        {}
    }

    public class ConfigurationTooOldException:Exception
    {
        public ConfigurationTooOldException()
            : base()
        {}
    }
}
