/*
 * Stores a report's settings as a SavedConfiguration: the report name, client and project ids,
 * color, time range, billing and grouping. Parse turns saved text back into a typed template
 * through the generic SavedConfiguration.Parse.
 */
using System.Xml.Serialization;
using LorriNo.Core;
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports {
    [ConfigurationVersion(1,0)]
    public class ReportTemplate : SavedConfiguration {
        private string _reportName;
        private int _clientId;
        private int _projectId;
        private string _color;
        private NamedTimeRange _timeRange;
        private string _grouping;
        private string _billing;

        /// <summary>
        /// Each property has its own index from 0 to 6, and a new property needs an index that none
        /// of the others uses.
        /// </summary>
        [ConfigurationProperty(0)]
        public string ReportName { get { return _reportName; } set { _reportName = value; } }

        [ConfigurationProperty(1)]
        public int ClientId { get { return _clientId; } set { _clientId = value; } }

        [ConfigurationProperty(2)]
        public int ProjectId { get { return _projectId; } set { _projectId = value; } }

        [ConfigurationProperty(3)]
        public string Color { get { return _color; } set { _color = value; } }

        [ConfigurationProperty(4)]
        public NamedTimeRange TimeRange { get { return _timeRange; } set { _timeRange = value; } }

        /// <summary>
        /// Billing and Grouping pass a second attribute argument of 1, unlike the first five
        /// properties.
        /// </summary>
        [ConfigurationProperty(5, 1)]
        public string Billing { get { return _billing; } set { _billing = value; } }

        [ConfigurationProperty(6, 1)]
        public string Grouping { get { return _grouping; } set { _grouping = value; } }

        /// <summary>
        /// Parses saved text into a typed ReportTemplate.
        /// </summary>
        public static ReportTemplate Parse(string str) {
            // The type argument makes the base parser build a ReportTemplate.
            return SavedConfiguration.Parse<ReportTemplate>(str);
        }
    }
}
