/*
 * Starts the Service program under mono, which runs PAHelper, and checks the helper's commands end
 * to end. A test types a command on the program's input and reads the final value it prints, and
 * the RID lines the program prints show what the helper sent. Through IClassFixture one fixture,
 * with its Data folder, page counters and running helper, serves every test of the class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The service stand-in, which runs PAHelper, with its data, a page to convert and an ESX host stand-in.</summary>
    public sealed class HelperFixture : IDisposable
    {
        public readonly string Data = Paths.TempDir();
        public readonly TestListener Page = new TestListener();
        public readonly int EsxPort = Paths.FreePort();
        public readonly RunningProcess EsxHost;
        public readonly RunningProcess Service;

        public HelperFixture()
        {
            // The head is dropped, and the h1 and p blocks become two text lines, with &amp;
            // turned into &.
            Page.Reply = r => "<html><head><title>x</title></head><body><h1>Daily report</h1><p>All 12 devices (up) &amp; running.</p></body></html>";
            // The Service program answers RID n for DEXID d with Data/RID{n}-{d}.xml, so this file
            // is the reply for the chart job with DEXID 9. Its FILEOUT puts the image at
            // Data/chart.png.
            File.WriteAllText(Path.Combine(Data, "RID35-9.xml"), ChartsTests.ChartData(Path.Combine(Data, "chart.png"), ChartsTests.Points));
            File.WriteAllText(Path.Combine(Data, "RID36-4.xml"), "<?xml version=\"1.0\"?><checksum value=\"NOCRC\"><COMPUTER t=\"string\">TESTPC</COMPUTER>" +
                "<QUERY t=\"string\">SELECT DeviceID FROM Win32_LogicalDisk</QUERY></checksum>");
            Paths.WriteWmi(Data, "TESTPC", "Win32_LogicalDisk", "[{\"DeviceID\":\"C:\",\"Size\":5}]");
            EsxHost = Paths.StartEsxHost(EsxPort, Data);
            // the helper trusts the stand-in's certificate from a Mono user store of its own
            Dictionary<string, string> env = new Dictionary<string, string> { { "WMI_STANDIN", Data }, { "XDG_CONFIG_HOME", Path.Combine(Data, "config") } };
            // cert-sync must exit before the Service program starts, so the certificate is in the
            // store when the helper begins.
            using (RunningProcess certSync = new RunningProcess("cert-sync", string.Format("--user \"{0}\"", Path.Combine(Data, "cert.pem")), env))
                certSync.Process.WaitForExit();
            Service = new RunningProcess("mono", string.Format("\"{0}\" {1} \"{2}\"", Paths.Output("stubs/Service", "net48", "Service.exe"), Paths.FreePort(), Data), env);
            // Blocks until that text is printed, so no command is typed before the helper is up.
            Service.WaitForOutput("Helper starting up");
        }

        /// <summary>Types the command and returns the helper's value and what the stand-in printed meanwhile.</summary>
        public uint Run(string cmd, out string printed)
        {
            // Output holds the whole run, so noting its length first lets printed hold only what
            // this command caused.
            int start = Service.Output.Length;
            Service.Process.StandardInput.WriteLine(cmd);
            Service.Process.StandardInput.Flush();
            // For a command not starting with RETCODE, the Service program polls until the value
            // is not 0xFFFFFFFF before printing this line, so the value returned is the job's
            // final one.
            Service.WaitForOutput(cmd + " -> 0x", 120);
            printed = Service.Output.Substring(start);
            // Regex.Escape is needed because commands contain |, which a pattern reads as
            // alternation; a printed CHART|-DEXID=9 -> 0x00000000 gives 0.
            return Convert.ToUInt32(Regex.Match(printed, Regex.Escape(cmd) + " -> 0x([0-9A-F]{8})").Groups[1].Value, 16);
        }

        public void Dispose()
        {
            Service.Dispose();
            EsxHost.Dispose();
            Page.Dispose();
        }
    }

    public class HelperTests : IClassFixture<HelperFixture>
    {
        private readonly HelperFixture m_helper;

        public HelperTests(HelperFixture helper)
        {
            m_helper = helper;
        }

        [Fact]
        public void UnknownCommandsFailedHandlersAndKeysAnswerTheirCodes()
        {
            Assert.Equal(0xFFFFFFFEu, m_helper.Run("NOSUCH|-X=1", out string printed));
            Assert.Equal(0xFFFFFFFEu, m_helper.Run("PDF|-URL=http://127.0.0.1:1/report.html", out printed));
            // A RETCODE line is sent once, without the polling, so this is the helper's direct
            // answer for key 99999.
            Assert.Equal(0xFFFFFFFFu, m_helper.Run("RETCODE|99999", out printed));
        }

        [Fact]
        public void Chart_WritesTheImage()
        {
            Assert.Equal(0u, m_helper.Run("CHART|-DEXID=9", out string printed));
            Assert.Contains("RID 35: <DEXID>9</DEXID>", printed);
            using (Image image = Image.FromFile(Path.Combine(m_helper.Data, "chart.png")))
                Assert.Equal(640, image.Width);
        }

        [Fact]
        public void Wmi_PostsTheResult()
        {
            Assert.Equal(0u, m_helper.Run("WMI|-DEXID=4", out string printed));
            // The result goes out as RID 37 with an Obj-Results list of one object, since the JSON
            // holds one disk.
            Assert.Matches("RID 37: <DEXID>4</DEXID><DATA>.*\\s*<Obj-Results ver=\"3\">\\s*<count t=\"DWORD\">1</count>[^$]*<second t=\"string\">C:</second>", printed);
        }

        [Fact]
        public void Pdf_WritesThePdfAndTheImageAndReusesFreshOutput()
        {
            string url = string.Format("http://127.0.0.1:{0}/report.html", m_helper.Page.Port);
            string pdf = Path.Combine(m_helper.Data, "r.pdf");
            Assert.Equal(0u, m_helper.Run(string.Format("PDF|-URL={0} -FILEOUT={1} -DELAY=1", url, pdf), out string printed));
            // The PDF holds a Tj for each text line, with parentheses escaped by backslashes and
            // &amp; decoded.
            Assert.Contains("(Daily report) Tj T* (All 12 devices \\(up\\) & running.) Tj", Encoding.ASCII.GetString(File.ReadAllBytes(pdf)));

            // A .jpg FILEOUT gives an image instead, at the converter's fixed 800 x 600.
            Assert.Equal(0u, m_helper.Run(string.Format("PDF|-URL={0} -FILEOUT={1} -DELAY=1", url, Path.Combine(m_helper.Data, "r.jpg")), out printed));
            using (Image image = Image.FromFile(Path.Combine(m_helper.Data, "r.jpg")))
                Assert.Equal(new Size(800, 600), image.Size);

            // Counting the page's requests first shows that the third run fetched nothing yet gave
            // the same bytes as the first PDF.
            int fetches = m_helper.Page.Requests.Count;
            string again = Path.Combine(m_helper.Data, "again.pdf");
            Assert.Equal(0u, m_helper.Run(string.Format("PDF|-URL={0} -FILEOUT={1} -DELAY=1", url, again), out printed));
            Assert.Contains("Reusing fresh output", printed);
            Assert.Equal(fetches, m_helper.Page.Requests.Count);
            Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(again));
        }

        [Fact]
        public void Esx_PostsTheHostsAnswers()
        {
            // The host is named localhost, which the certificate matches.
            string server = "-SERVER=localhost:" + m_helper.EsxPort;
            Assert.Equal(0u, m_helper.Run("ESX|-INFO=CONNECT -CID=1 -DEXID=5 " + server, out string printed));
            Assert.Matches("RID 34: <DEXID>5</DEXID>.*\\s*<RES t=\"DWORD\">1</RES>", printed);

            Assert.Equal(0u, m_helper.Run("ESX|-INFO=STATIC -CID=1 -USER=root -PW=secret -DEXID=5 " + server, out printed));
            Assert.Contains("<PRODv t=\"string\">7.0.3</PRODv>\n<BOOTUTC t=\"string\">2026-12-01T06:00:00</BOOTUTC>", printed);

            Assert.Equal(0u, m_helper.Run("ESX|-INFO=DYNAMIC -CID=1 -USER=root -PW=secret -DEXID=5 " + server, out printed));
            Assert.Contains("<CPUp t=\"DWORD\">25</CPUp>\n<MEMp t=\"DWORD\">25</MEMp>\n<RVMc t=\"DWORD\">2</RVMc>\n<IVMc t=\"DWORD\">3</IVMc>", printed);

            // the certificate is for localhost, not for the address
            Assert.Equal(0u, m_helper.Run("ESX|-INFO=CONNECT -CID=2 -DEXID=6 -SERVER=127.0.0.1:" + m_helper.EsxPort, out printed));
            Assert.Matches("RID 34: <DEXID>6</DEXID>.*\\s*<RES t=\"DWORD\">0</RES>", printed);
        }

        [Fact]
        public void PlayWave_OfAMissingFileAnswersTheFailure()
        {
            Assert.Equal(0x80000008u, m_helper.Run("PLAYWAVE|-FILE=/nonexistent/tone.wav -DEV=1", out string printed));
        }
    }
}
