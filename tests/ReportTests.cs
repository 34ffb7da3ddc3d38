using System.IO;
using LorriNo.Wpf.Reports.DataExport;
using LorriNo.Wpf.Reports.MathEx;
using Xunit;

namespace Tests
{
    public class ReportTests
    {
        [Fact]
        public void CsvExportQuotesOnlyTheFieldsThatNeedIt()
        {
            var export = new CsvDataExport { FileName = Path.GetTempFileName() };

            export.Open();
            export.WriteHeaderLine(new[] { "Task", "Comment" });
            export.WriteDataLine(new[] { "a \"big\" one", "x, y" });
            export.Close();

            Assert.Equal(new[] { "Task,Comment", "\"a \"\"big\"\" one\",\"x, y\"" }, File.ReadAllLines(export.FileName));
            File.Delete(export.FileName);
        }

        [Fact]
        public void TheTrendLineIsTheLeastSquaresQuadraticOfTheFirstNPoints()
        {
            double[] x = { 0, 1, 2, 3, 4, 100 };
            double[] y = { 1, 3, 2, 5, 9, -1000 };
            double[] c = new double[3];

            leastsquares.buildpolynomialleastsquares(ref x, ref y, 5, 3, ref c);

            Assert.Equal(54.0 / 35, c[0], 9);
            Assert.Equal(-17.0 / 35, c[1], 9);
            Assert.Equal(4.0 / 7, c[2], 9);
        }
    }
}
