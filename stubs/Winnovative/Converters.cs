// Stand-in for the commercial HTML-to-PDF and HTML-to-image renderer, which no registry serves.
// It fetches the page and lays out its text only: no scripts, styles or pictures. LicenseKey is a
// plain property that nothing checks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Winnovative.WnvHtmlConvert
{
    /// <summary>
    /// Imitates the renderer's option types and its two URL conversions, but builds the output from
    /// the page's text alone. Scripts, styles, images, delays, timeouts, security options, baseUrl
    /// and every margin except the PDF's left and top change nothing here, whereas the library
    /// renders the whole page and applies them.
    /// </summary>
    public enum InternetSecurityZone { INTERNET }
    public enum PdfPageSize { A4 }
    public enum PDFPageOrientation { Portrait }

    public class PdfSecurityOptions
    {
        public bool CanCopyContent;
        public bool CanPrint;
    }

    public class PdfDocumentOptions
    {
        public bool GenerateSelectablePdf;
        public bool EmbedFonts;
        public bool ShowFooter;
        public bool ShowHeader;
        public int TopMargin;
        public int RightMargin;
        public int LeftMargin;
        public int BottomMargin;
        public PdfPageSize PdfPageSize;
        public PDFPageOrientation PdfPageOrientation;
        public bool LiveUrlsEnabled;
    }

    public class ImgConverter
    {
        public string LicenseKey { get; set; }
        public bool ScriptsEnabled { get; set; }
        public bool ActiveXEnabled { get; set; }
        public InternetSecurityZone InternetSecurityZone { get; set; }
        public int ConversionDelay { get; set; }

        /// <summary>Draws the page's text into an 800 x 600 image saved in the given format.</summary>
        public void SaveImageFromUrlToFile(string url, ImageFormat format, string file)
        {
            List<string> lines = PageText.Fetch(url);
            // The image is always 800 x 600 and text past its box is cut off, while the library
            // draws the rendered page.
            using (Bitmap bmp = new Bitmap(800, 600))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font(FontFamily.GenericSansSerif, 12))
            {
                g.Clear(Color.White);
                g.DrawString(string.Join("\n", lines), font, Brushes.Black, new RectangleF(10, 10, 780, 580));
                bmp.Save(file, format);
            }
        }
    }

    public class PdfConverter
    {
        public static int LayoutHtmlTimeoutSec;
        public string LicenseKey { get; set; }
        public PdfSecurityOptions PdfSecurityOptions { get; } = new PdfSecurityOptions();
        public PdfDocumentOptions PdfDocumentOptions { get; } = new PdfDocumentOptions();
        public int ConversionDelay { get; set; }
        public int NavigationTimeout { get; set; }
        public bool ActiveXEnabled { get; set; }
        public InternetSecurityZone InternetSecurityZone { get; set; }
        public bool ScriptsEnabled { get; set; }
        public bool BehaviorsEnabled { get; set; }
        public bool BinaryBehaviorsEnabled { get; set; }

        /// <summary>Writes a one-page A4 PDF holding the page's text, a line for each block of it.</summary>
        public void SavePdfFromUrlToFile(string url, string file, string baseUrl)
        {
            // Every line goes on one page, so long text runs off its foot, while the library
            // spreads content over as many pages as it needs.
            StringBuilder content = new StringBuilder("BT /F1 11 Tf 14 TL ");
            content.AppendFormat("{0} {1} Td ", 28 + PdfDocumentOptions.LeftMargin, 814 - PdfDocumentOptions.TopMargin);
            foreach (string line in PageText.Fetch(url))
                content.AppendFormat("({0}) Tj T* ", line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));
            content.Append("ET");

            string[] objects = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", Encoding.GetEncoding(1252).GetByteCount(content.ToString()), content) };

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.GetEncoding(1252).GetByteCount(pdf.ToString()));
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = Encoding.GetEncoding(1252).GetByteCount(pdf.ToString());
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (int offset in offsets)
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            File.WriteAllBytes(file, Encoding.GetEncoding(1252).GetBytes(pdf.ToString()));
        }
    }

    static class PageText
    {
        /// <summary>Fetches the page and returns its text, a line for each block; a failed fetch throws.</summary>
        public static List<string> Fetch(string url)
        {
            string html;
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                html = client.DownloadString(url);
            }
            html = Regex.Replace(html, "<(script|style|head)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<(br|p|div|h[1-6]|li|tr)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            string text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
            List<string> lines = new List<string>();
            foreach (string line in text.Split('\n'))
            {
                string trimmed = Regex.Replace(line, "\\s+", " ").Trim();
                if (0 != trimmed.Length)
                    lines.Add(trimmed);
            }
            return lines;
        }
    }
}
