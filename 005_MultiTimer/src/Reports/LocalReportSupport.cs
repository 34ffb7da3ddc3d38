/*
 * Supplies reports with their inputs for local use. Report layouts are read as XML from resources
 * under Reports/ in the yaTimer assembly, user names are always empty, and settings come from the
 * application's stored report settings.
 */
using System;
using System.Windows;
using System.IO;
using System.Xml;

namespace MultiTimer.Reports
{
    public class LocalReportSupport : IReportSupport
    {

        public System.Xml.XmlDocument LoadXml(string name)
        {
            XmlDocument doc = new XmlDocument();
            // With the resolver cleared, external references inside the XML are not fetched.
            doc.XmlResolver = null;
            // The name maps to Reports/<name>.xml inside the yaTimer assembly.
            using (StreamReader reader = new StreamReader(Application.GetResourceStream(new Uri("pack://application:,,,/yaTimer;component/Reports/" + name + ".xml")).Stream))
            {
                string content = reader.ReadToEnd();
                doc.LoadXml(content);
            }
            return doc;
        }

        public string GetUserName(int? userId)
        {
            // The user id is ignored and every lookup gives an empty name.
            return string.Empty;
        }

        public ReportSettings GetSettings()
        {
            return ApplicationData.ReportSettings;
        }
    }
}
