/*
 * Exercises report helpers one at a time: the two file exporters through a shared write, read and
 * delete helper, binding-string expansion, the polynomial least-squares fit, time rounding reached
 * through a derived report class, and the text of a time range built from dates. Each test asserts
 * exact bytes or values, so a change in encoding, separator, escaping or rounding shows up as a
 * mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LorriNo.Wpf.Reports.DataExport;
using LorriNo.Wpf.Reports.MathEx;
using Xunit;

namespace Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Drives an exporter in the order it needs: FileName is set before Open, the first row is
        /// written as the header and the rest as data lines, and the file is read back only after
        /// Close. lines must hold at least one row.
        /// </summary>
        static byte[] Export(IReportDataExport export, params string[][] lines)
        {
            export.FileName = Path.GetTempFileName();
            export.Open();
            export.WriteHeaderLine(lines[0]);
            for (int i = 1; i < lines.Length; i++)
                export.WriteDataLine(lines[i]);
            export.Close();
            byte[] content = File.ReadAllBytes(export.FileName);
            File.Delete(export.FileName);
            return content;
        }

        [Fact]
        public void CsvExportIsCommaSeparatedUtf8QuotingOnlyTheFieldsThatNeedIt()
        {
            byte[] content = Export(new CsvDataExport(), new[] { "Task", "Comment" }, new[] { "a \"big\" one", "x, y" });

            // The first three bytes are the UTF-8 byte order mark. The text is decoded after them,
            // with line ends turned into CRLF so the expectation holds whatever
            // Environment.NewLine is.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, content.Take(3));
            Assert.Equal("Task,Comment\r\n\"a \"\"big\"\" one\",\"x, y\"\r\n", Encoding.UTF8.GetString(content, 3, content.Length - 3).Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void ExcelCsvExportIsTabSeparatedUtf16WithoutTabsOrLineBreaksInFields()
        {
            byte[] content = Export(new ExcelCsvDataExport(), new[] { "Task", "Comment" }, new[] { "a,b", "line\tone\ntwo" });

            // FF FE is the UTF-16 little-endian mark that matches Encoding.Unicode. The comma in
            // "a,b" stays because only tabs separate fields, while the tab and the newline inside
            // the second field each become a space.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, content.Take(2));
            Assert.Equal("Task\tComment\r\na,b\tline one two\r\n", Encoding.Unicode.GetString(content, 2, content.Length - 2).Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void ABindingShowsADuration()
        {
            var text = new LorriNo.Wpf.Reports.DataAccess.ExpandBindingData(null).ExpandBindingString(new { Time = TimeSpan.FromMinutes(90) }, "Took $Time;", false);

            // The $Time; token is replaced by the TimeSpan's own text, 01:30:00 for 90 minutes.
            Assert.Equal("Took " + TimeSpan.FromMinutes(90), text);
        }

        [Fact]
        public void TheTrendLineIsTheLeastSquaresQuadraticOfTheFirstNPoints()
        {
            double[] x = { 0, 1, 2, 3, 4, 100 };
            double[] y = { 1, 3, 2, 5, 9, -1000 };
            double[] c = new double[3];

            // Only the first 5 of the 6 points are fitted, with 3 coefficients, so (100, -1000) is
            // ignored. Fitting (0,1), (1,3), (2,2), (3,5) and (4,9) gives y = 54/35 - 17/35·x +
            // 4/7·x², with c[0] as the constant term.
            leastsquares.buildpolynomialleastsquares(ref x, ref y, 5, 3, ref c);

            Assert.Equal(54.0 / 35, c[0], 9);
            Assert.Equal(-17.0 / 35, c[1], 9);
            Assert.Equal(4.0 / 7, c[2], 9);
        }
    
        /// <summary>
        /// Derives from the report class to call Round. The constructor is private and never runs,
        /// because Minutes is static.
        /// </summary>
        class Rounding : MultiTimer.Reports.TasksReport
        {
            Rounding() : base(null, null) { }
            public override string ReportName { get { return null; } }
            public override string Description { get { return null; } }

            public static TimeSpan Minutes(double minutes, int direction)
            {
                var settings = new MultiTimer.Reports.CustomReportSettings("", "", "", "", "", "", "", "", "", 0, 0, false, false, false, false, 0, 0, false, true, direction, 15, 5);
                return Round(TimeSpan.FromMinutes(minutes), settings);
            }
        }

        [Fact]
        public void ReportTimesRoundToTheStepInTheChosenDirectionAndDropShortOnes()
        {
            // The results fall on multiples of 15 minutes. Direction 0 takes the nearer one (22 →
            // 15, 23 → 30), 1 rounds up (16 → 30) and 2 rounds down (29 → 15), while 4.9 minutes
            // gives zero even when rounding up.
            Assert.Equal(TimeSpan.FromMinutes(15), Rounding.Minutes(22, 0));
            Assert.Equal(TimeSpan.FromMinutes(30), Rounding.Minutes(23, 0));
            Assert.Equal(TimeSpan.FromMinutes(30), Rounding.Minutes(16, 1));
            Assert.Equal(TimeSpan.FromMinutes(15), Rounding.Minutes(29, 2));
            Assert.Equal(TimeSpan.Zero, Rounding.Minutes(4.9, 1));
        }

        /// <summary>
        /// Minimal support: it loads no XML, knows no user names and returns default settings.
        /// </summary>
        class Support : MultiTimer.Reports.IReportSupport
        {
            public System.Xml.XmlDocument LoadXml(string name) { return null; }
            public string GetUserName(int? userId) { return null; }
            public MultiTimer.Reports.ReportSettings GetSettings() { return new MultiTimer.Reports.DefaultReportSettings(); }
        }

        [Fact]
        public void ARangeFromDatesPrintsItsDatesBeforeTheNamedRangesAreListed()
        {
            var range = new MultiTimer.NamedTimeRange.NamedTimeRangeManager(new Support()).FromDates(new DateTime(2026, 3, 1), null);

            // The null end leaves nothing after the dash, so the text is the start date's default
            // DateTime text followed by "-".
            Assert.Equal(new DateTime(2026, 3, 1) + "-", range.ToString());
        }
    }
}
