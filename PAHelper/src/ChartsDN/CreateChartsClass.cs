/*
 * Turns an XMLArchive description of a chart into an image file. It reads the output path, title
 * and size, builds one ZedGraph curve per value name found across the points, draws the pane into
 * a bitmap of that size and saves it in the format its extension picks. Missing data or an
 * unparsable value ends the call before any file is written. Any failure leaves a message in err;
 * on success err keeps what the caller passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using ReqRespDNClient;
using ZedGraph;

namespace ChartsDN
{
    public class CreateChartsClass
    {
        /// <summary>
        /// Curve n takes colour n modulo 6, so the seventh series reuses blue.
        /// </summary>
        static readonly Color[] s_colors = { Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown };

        /// <summary>
        /// Draws the chart that the archive describes (FILEOUT, TITLE, WIDTH, HEIGHT and the
        /// name-value array Obj-Points, one item a point: LABEL and one value for each series) and
        /// saves it at FILEOUT in the format of its extension. Failures go into err.
        /// </summary>
        public void CreateGraphicForReportFromXML(string xml, ref string err)
        {
            try
            {
                XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
                if (null == xml || !arch.SetXML(xml))
                {
                    err = "No chart data";
                    return;
                }

                string fileOut = "";
                string title = "";
                uint width = 0;
                uint height = 0;
                // An absent or empty FILEOUT is fatal. TITLE may stay empty, and 600 by 300 are
                // passed as the fallback size.
                if (!arch.ReadFromArchive("FILEOUT", ref fileOut, "") || 0 == fileOut.Length)
                {
                    err = "Chart data has no FILEOUT";
                    return;
                }
                arch.ReadFromArchive("TITLE", ref title, "");
                arch.ReadFromArchive("WIDTH", ref width, 600);
                arch.ReadFromArchive("HEIGHT", ref height, 300);

                List<Dictionary<string, string>> points = null;
                arch.GetNameValueArray(ref arch, "Obj-Points", ref points);
                if (0 == points.Count)
                {
                    err = "Chart data has no points";
                    return;
                }

                GraphPane pane = new GraphPane(new RectangleF(0, 0, width, height), title, "", "");
                Dictionary<string, PointPairList> series = new Dictionary<string, PointPairList>();
                // One label slot per point; a point without LABEL leaves null in its slot.
                string[] labels = new string[points.Count];
                for (int i = 0; i < points.Count; i++)
                {
                    foreach (KeyValuePair<string, string> entry in points[i])
                    {
                        if ("LABEL" == entry.Key)
                        {
                            labels[i] = entry.Value;
                            continue;
                        }
                        double value;
                        // Values parse with the invariant culture and no thousands separator, so
                        // "2.5" is accepted but "2,5" aborts the whole chart.
                        if (!double.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        {
                            err = string.Format("Value [{0}] of {1} is no number", entry.Value, entry.Key);
                            return;
                        }
                        // Series are keyed by value name and points sit at x = i + 1. For points
                        // {LABEL Mon, cpu 3} and {LABEL Tue, cpu 5, mem 2}, cpu gets (1,3),(2,5)
                        // and mem only (2,2).
                        if (!series.ContainsKey(entry.Key))
                            series[entry.Key] = new PointPairList();
                        series[entry.Key].Add(i + 1, value);
                    }
                }

                foreach (KeyValuePair<string, PointPairList> curve in series)
                    pane.AddCurve(curve.Key, curve.Value, s_colors[pane.CurveList.Count % s_colors.Length], SymbolType.Circle);
                // The text axis puts labels[0] under x = 1, which is why points are numbered from
                // 1.
                pane.XAxis.Type = AxisType.Text;
                pane.XAxis.Scale.TextLabels = labels;

                using (Bitmap bmp = new Bitmap((int)width, (int)height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // AxisChange has to run before Draw so the scale ranges fit the curves.
                        pane.AxisChange(g);
                        pane.Draw(g);
                    }
                    bmp.Save(fileOut, Format(Path.GetExtension(fileOut)));
                }
            }
            catch (Exception e)
            {
                err = e.Message;
            }
        }

        static ImageFormat Format(string extension)
        {
            // Case is ignored, and an unknown extension or none at all gives PNG: "a.JPG" saves as
            // JPEG, while "a.tif" and "a" save as PNG.
            switch (extension.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".gif":
                    return ImageFormat.Gif;
                case ".bmp":
                    return ImageFormat.Bmp;
            }
            return ImageFormat.Png;
        }
    }
}
