/*
 * Drives CreateChartsClass.CreateGraphicForReportFromXML with archives built by ChartData. A
 * well-formed archive must leave err empty and produce an image of WIDTH by HEIGHT at FILEOUT, and
 * each faulty one must set err and leave no file. xUnit builds a new instance for each test, so
 * each test gets its own directory from Paths.TempDir.
 */
using System.Drawing;
using System.IO;
using ChartsDN;
using ReqRespDNClient;
using Xunit;

namespace Tests
{
    public class ChartsTests
    {
        private readonly string m_dir = Paths.TempDir();

        /// <summary>Chart data as the service sends it: FILEOUT, TITLE, WIDTH, HEIGHT and Obj-Points.</summary>
        public static string ChartData(string fileOut, params string[][] points)
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // FILEOUT is left out when fileOut is null, which is how the no FILEOUT case is made.
            if (null != fileOut)
                w.WriteToArchive("FILEOUT", fileOut);
            w.WriteToArchive("TITLE", "Response time");
            w.WriteToArchive("WIDTH", 640u);
            w.WriteToArchive("HEIGHT", 320u);
            using (new XMLStartElement(w, "Obj-Points"))
            {
                w.WriteToArchive("count", (uint)points.Length);
                foreach (string[] point in points)
                {
                    using (new XMLStartElement(w, "Obj-Item"))
                    {
                        // Each point is a flat list of name and value pairs, so its length must be
                        // even. The first row of Points has 6 strings, giving Item_count 3 and the
                        // pairs LABEL/Mon, Web/120 and Mail/80; an odd length would index past the
                        // end.
                        w.WriteToArchive("Item_count", (uint)point.Length / 2);
                        for (int i = 0; i < point.Length; i += 2)
                        {
                            w.WriteToArchive("first", point[i]);
                            w.WriteToArchive("second", point[i + 1]);
                        }
                    }
                }
            }
            return w.GetXML();
        }

        public static readonly string[][] Points = {
            new[] { "LABEL", "Mon", "Web", "120", "Mail", "80" },
            new[] { "LABEL", "Tue", "Web", "150", "Mail", "60.5" },
            new[] { "LABEL", "Wed", "Web", "90", "Mail", "110" } };

        [Fact]
        public void TwoSeriesOverThreePointsMakeAnImageOfTheSize()
        {
            string file = Path.Combine(m_dir, "chart.png");
            string err = "";
            new CreateChartsClass().CreateGraphicForReportFromXML(ChartData(file, Points), ref err);

            Assert.Equal("", err);
            using (Image image = Image.FromFile(file))
                Assert.Equal(new Size(640, 320), image.Size);
        }

        [Theory]
        [InlineData("empty")]
        [InlineData("no archive")]
        [InlineData("no FILEOUT")]
        [InlineData("no points")]
        [InlineData("no number")]
        [InlineData("unwritable")]
        public void BadDataGivesAnErrorAndNoFile(string fault)
        {
            string file = Path.Combine(m_dir, "unwritable" == fault ? "missing/chart.png" : "chart.png");
            // In the no number case the second point's Web value is n/a; the no points case writes
            // a count of 0.
            string[][] points = "no number" == fault ? new[] { Points[0], new[] { "LABEL", "Tue", "Web", "n/a" } } : "no points" == fault ? new string[0][] : Points;
            // The no archive text is what Request hands back for a reply without an RC line.
            string xml = "empty" == fault ? "" : "no archive" == fault ? "Error - Unrecognized Response" : ChartData("no FILEOUT" == fault ? null : file, points);
            string err = "";
            new CreateChartsClass().CreateGraphicForReportFromXML(xml, ref err);

            Assert.NotEqual("", err);
            Assert.False(File.Exists(file));
        }
    }
}
