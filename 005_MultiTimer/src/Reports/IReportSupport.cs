/*
 * Contract giving report code XML documents by name, user names by optional id, and
 * ReportSettings.
 */
using System.Xml;
using System.Windows.Markup;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MultiTimer.Reports
{
    public interface IReportSupport
    {
        XmlDocument LoadXml(string name);
        string GetUserName(int? userId);
        ReportSettings GetSettings();
    }
}
