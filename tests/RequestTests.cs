/*
 * Exercises Request.SendRequest against a TestListener: the body's encoding, parsing of RC:<code>
 * replies, one retry on an unrecognized reply, and refusal of an unset host, port or RID. It also
 * covers the login's session id, the polling of a long-running request, QuickSendRequest and
 * RecordErrMsg. The static host and port are set again for each test, since one test clears them.
 */
using System;
using System.IO;
using System.Text;
using ReqRespDNClient;
using Xunit;

namespace Tests
{
    public class RequestTests : IDisposable
    {
        private readonly TestListener m_server = new TestListener();

        public RequestTests()
        {
            Request.sHostServer = "http://127.0.0.1";
            Request.sPort = (ushort)m_server.Port;
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        /// <summary>
        /// Copies SendRequest's ref results out, starting them at empty text and S_SUCCESS.
        /// </summary>
        private bool Send(uint rid, string payload, out string data, out Request.rrCode rc, bool bRetry = true, bool bUTF8 = false)
        {
            string returned = "";
            Request.rrCode code = Request.rrCode.S_SUCCESS;
            bool ok = new Request { bForceUTF8 = bUTF8 }.SendRequest(rid, payload, ref returned, ref code, bRetry, "test");
            data = returned;
            rc = code;
            return ok;
        }

        [Fact]
        public void SendRequest_ParsesTheReplyAndSendsTheBodyInItsEncoding()
        {
            // 2147483655 is 0x80000007, which must come back as E_REQUEST_FAILED while SendRequest
            // still returns true; the data is everything after the first newline.
            m_server.Reply = r => "RC:2147483655\nline1\nline2";

            Assert.True(Send(12, "<DEXID>5</DEXID>", out string data, out Request.rrCode rc));
            Assert.Equal(Request.rrCode.E_REQUEST_FAILED, rc);
            Assert.Equal("line1\nline2", data);
            Assert.Equal("12", m_server.Requests[0].Rid);
            // Without bForceUTF8 the body goes out as UTF-16LE with no byte order mark.
            Assert.Equal(Encoding.Unicode.GetBytes("<DEXID>5</DEXID>"), m_server.Requests[0].Bytes);

            Assert.True(Send(12, "<A>é</A>", out data, out rc, bUTF8: true));
            Assert.Equal(Encoding.UTF8.GetBytes("<A>é</A>"), m_server.Requests[1].Bytes);
        }

        [Fact]
        public void SendRequest_RetriesAReplyWithoutRCOnceAndFails()
        {
            m_server.Reply = r => "<html>busy</html>";

            Assert.False(Send(12, "x", out string data, out Request.rrCode rc));
            // With retry on, a reply lacking RC is asked for twice before the call fails.
            Assert.Equal(2, m_server.Requests.Count);
            Assert.Equal("Error - Unrecognized Response", data);

            Assert.False(Send(12, "x", out data, out rc, bRetry: false));
            // With retry off, only one more request goes out.
            Assert.Equal(3, m_server.Requests.Count);
        }

        [Fact]
        public void SendRequest_RefusesUnsetHostPortOrRID()
        {
            // Each call must fail before any request goes out, which the empty request list at the
            // end confirms.
            Assert.False(Send(0, "x", out string data, out Request.rrCode rc));
            Request.sPort = 0;
            Assert.False(Send(12, "x", out data, out rc));
            Request.sPort = (ushort)m_server.Port;
            Request.sHostServer = null;
            Assert.False(Send(12, "x", out data, out rc));
            Assert.Equal(Request.rrCode.E_UNKNOWN, rc);
            Assert.Empty(m_server.Requests);
        }

        [Fact]
        public void SendRequest_SendsTheLoginSIDInLaterRequests()
        {
            m_server.Reply = r => "30" == r.Rid ? "RC:0\n<SID>abc123</SID>" : "RC:0\n";

            Assert.True(Send(30, "<USER>u</USER>", out string data, out Request.rrCode rc));
            Assert.True(Send(12, "x", out data, out rc));
            Assert.Equal("abc123", m_server.Requests[1].SessionID);
        }

        [Fact]
        public void SendRequest_PollsALongRunningRequestUntilItsCodeChanges()
        {
            int polls = 0;
            // 2147483662 is 0x8000000E with an ASYNCREQID. RID 12 gets that reply, the first RID
            // 40 poll makes polls 1 and gets it again, and the second makes polls 2 and gets RC:0,
            // giving the RIDs 12, 40, 40.
            m_server.Reply = r => "40" != r.Rid || ++polls < 2 ? "RC:2147483662\n<ASYNCREQID>77</ASYNCREQID>" : "RC:0\ndone";

            Assert.True(Send(12, "x", out string data, out Request.rrCode rc));
            Assert.Equal(Request.rrCode.S_SUCCESS, rc);
            Assert.Equal("done", data);
            Assert.Equal(new[] { "12", "40", "40" }, m_server.Requests.ConvertAll(r => r.Rid));
            Assert.Equal("<ASYNCREQID>77</ASYNCREQID>", m_server.Requests[2].Body);
        }

        [Fact]
        public void QuickSendRequest_ReachesTheServer()
        {
            new Request().QuickSendRequest(37, "<DEXID>3</DEXID>", true, "test");

            // WaitFor blocks until the RID 37 request has arrived, rather than reading Requests at
            // once.
            Assert.Equal("<DEXID>3</DEXID>", m_server.WaitFor("37").Body);
        }

        [Fact]
        public void RecordErrMsg_AppendsALineToTheLogFile()
        {
            string log = Path.Combine(Paths.TempDir(), "log.txt");
            // The path is set inside quotes, yet the file read back is at the unquoted path.
            Request.sLogFilePath = "\"" + log + "\"";
            try
            {
                Request.RecordErrMsg("first", "one");
                Request.RecordErrMsg("second", "two");
            }
            finally
            {
                // Cleared in finally so that later tests do not log to this file, even if a call
                // throws.
                Request.sLogFilePath = null;
            }

            string[] lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(": second: two", lines[1]);
        }
    }
}
