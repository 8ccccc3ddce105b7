/*
 * Runs GetWMI.HandleWMIRequest against a TestListener that plays the service. RID 36 returns an
 * archive naming computer TESTPC and a WQL query, System.Management answers that query from a JSON
 * file written under WMI_STANDIN, and the archive posted with RID 37 is parsed back. Request's
 * host, its port and the environment variable are process-wide, so the constructor sets them again
 * for each test.
 */
using System;
using System.Collections.Generic;
using PAWMI;
using ReqRespDNClient;
using Xunit;

namespace Tests
{
    public class GetWMITests : IDisposable
    {
        private readonly TestListener m_server = new TestListener();

        public GetWMITests()
        {
            string standIn = Paths.TempDir();
            // The sizes are beyond the range of int, which checks that large values come through
            // whole, as text such as 255060000768.
            Paths.WriteWmi(standIn, "TESTPC", "Win32_LogicalDisk",
                "[{'DeviceID':'C:','Size':255060000768,'VolumeName':'System'},{'DeviceID':'D:','Size':1000204886016,'VolumeName':'Data'}]".Replace('\'', '"'));
            Environment.SetEnvironmentVariable("WMI_STANDIN", standIn);
            Request.sHostServer = "http://127.0.0.1";
            Request.sPort = (ushort)m_server.Port;
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        private XMLArchive Run(string query)
        {
            // Any RID other than 36, including the result post, gets a bare success reply.
            m_server.Reply = r => "36" == r.Rid ? "RC:0\n<?xml version=\"1.0\"?><checksum value=\"NOCRC\"><COMPUTER t=\"string\">TESTPC</COMPUTER>" +
                "<QUERY t=\"string\">" + query + "</QUERY></checksum>" : "RC:0\n";
            new GetWMI().HandleWMIRequest("4");

            Assert.Equal("<DEXID>4</DEXID>", m_server.WaitFor("36").Body);
            string body = m_server.WaitFor("37").Body;
            Assert.StartsWith("<DEXID>4</DEXID><DATA>", body);
            XMLArchive result = new XMLArchive(eXMLArchiveMode.xamREAD);
            result.SetXML(body);
            return result;
        }

        [Fact]
        public void TheQuerysObjectsArePosted()
        {
            XMLArchive result = Run("SELECT DeviceID, Size FROM Win32_LogicalDisk");
            List<Dictionary<string, string>> objects = null;
            result.GetNameValueArray(ref result, "Obj-Results", ref objects);

            Assert.Equal(2, objects.Count);
            // VolumeName is absent because only DeviceID and Size were selected.
            Assert.Equal(new Dictionary<string, string> { { "DeviceID", "C:" }, { "Size", "255060000768" } }, objects[0]);
            Assert.Equal(new Dictionary<string, string> { { "DeviceID", "D:" }, { "Size", "1000204886016" } }, objects[1]);
        }

        [Fact]
        public void AnUnknownClassPostsTheError()
        {
            XMLArchive result = Run("SELECT * FROM Win32_Nothing");
            string info = "";
            Assert.True(result.ReadFromArchive("ERRINFO", ref info, ""));
            Assert.Contains("Win32_Nothing", info);
        }
    }
}
