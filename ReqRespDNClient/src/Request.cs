/*
 * Sends request-ID-keyed HTTP calls to one configured host and port and parses replies of the form
 * "RC:<decimal code>\n<data>". SendRequest is the single send path: it checks the static host and
 * port, encodes the payload, carries cookies and a session ID that all instances share, and polls
 * with RID 40 while the server keeps answering E_LONG_RUNNING_TXN. A successful RID 30 login
 * stores the returned SID, and later calls send it as a header. QuickSendRequest runs SendRequest
 * on its own thread and discards the result. Failures go to RecordErrMsg, which writes to the
 * console and to a size-capped log file under a lock; the unhandled-exception hooks also use it
 * before ending the process.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;


namespace ReqRespDNClient
{
    public class Request
    {
        /// <summary>
        /// Request ID for login: a success reply to it is scanned for &lt;SID&gt;…&lt;/SID&gt; to
        /// capture the session ID.
        /// </summary>
        const int RID_CLIENT_LOGIN = 30;
        /// <summary>
        /// Request ID used to poll for the result of a long-running transaction; replies to it are
        /// never polled again from inside the same call.
        /// </summary>
        const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;

        /// <summary>
        /// When true the payload is sent as UTF-8; otherwise it is sent as UTF-16 little-endian
        /// with no byte-order mark. Replies are always decoded as UTF-8 either way.
        /// </summary>
        public bool bForceUTF8 = false;

        public Request()
        {

        }

        /// <summary>
        /// Call once at startup. Application.SetUnhandledExceptionMode throws
        /// InvalidOperationException if the application has already created a window, so this must
        /// run before any form is shown.
        /// </summary>
        public static void EnableExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(ThreadExceptionHandler);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }
        private static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs t)
        {
            // Only the first crash is logged, so that a handler that itself fails cannot flood the
            // log; every call still ends the process.
            if (bFirstException)
            {
                bFirstException = false;
                try
                {
                    ReqRespDNClient.Request.RecordErrMsg("ThreadExceptionHandler", t.Exception.ToString());

                }
                catch (System.Exception e)
                {

                }
            }

            // Exit code 4 marks an exception on a Windows Forms UI thread; the domain handler
            // below uses 5 for every other thread.
            System.Environment.Exit(4);
        }

        // Handle Exceptions for the rest of the Threads
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Same first-only logging rule as the UI-thread handler, with exit code 5.
            if (bFirstException)
            {
                bFirstException = false;
                try
                {
                    ReqRespDNClient.Request.RecordErrMsg("CurrentDomain_UnhandledException", e.ToString());
                }
                catch (System.Exception ex)
                {

                }
            }

            System.Environment.Exit(5);
        }

        /// <summary>
        /// Holds the arguments for one fire-and-forget send, because a ThreadStart delegate cannot
        /// take parameters.
        /// </summary>
        private class SendParams {
            public ReqRespDNClient.Request pThis;
            public uint requestID;
            public string xmlPayload;
            public bool bRetryOnError;
            public string caller;

            public void DoSend()
            {
                string returnedData = "";
                rrCode retCode = rrCode.E_UNKNOWN;
                // The return code and returned data are kept in locals and dropped once the call
                // finishes.
                pThis.SendRequest(requestID, xmlPayload, ref returnedData, ref retCode, bRetryOnError, caller);
            }
        };

        public void QuickSendRequest(uint requestID, string xmlPayload, bool bRetryOnError, string caller)
        {
            ReqRespDNClient.Request.SendParams p = new Request.SendParams();

            p.pThis = this;
            p.requestID = requestID;
            p.xmlPayload = xmlPayload;
            p.bRetryOnError = bRetryOnError;
            p.caller = caller;

            // A new Thread is a foreground thread by default, so a pending send keeps the process
            // alive until SendRequest returns.
            Thread workerThread = new Thread(p.DoSend);
            workerThread.Start();
        }

        /// <summary>
        /// Values of 0x80000000 and above are errors and are logged by SendRequest; the server
        /// sends them as decimal numbers after "RC:". rrPutDataRequest is a request ID, not a
        /// result code.
        /// </summary>
        public enum rrCode : uint
        {
            S_SUCCESS = 0x00000000,	// Success!

            E_UNKNOWN = 0xFFFFFFFF,	// Request failed with unknown error
            E_BAD_REQUEST = 0x80000001,		// RequestID not understood
            E_UNKNOWN_REQUESTID = 0x80000002,		// bad request id 
            E_BAD_OR_MISSING_PARAMS = 0x80000003,	// Required param not provided
            E_UNINITIALIZED = 0x80000004,			// skittle::SITE not configured correctly (web.config?)
            E_CANT_CONTACT_HOST = 0x80000005,		// some problems making external http requests
            E_MALFORMED_DATA = 0x80000006,			// return hostData is bad			
            E_REQUEST_FAILED = 0x80000007,			// Transaction failed for some reason
            E_SERVER_EXCEPTION = 0x80000008,		// exception thrown
            E_TIMEOUT = 0x80000009,					// http req timed out
            E_TEXT_CONVERSION_ERROR = 0x8000000A,	// failed to convert text - isn't unicode and no code page
            E_BAD_SECURITY = 0x8000000B,			// no publish permissions
            E_COMPRESSION_FAILURE = 0x8000000C,		// the system was unable to compress a file

            E_NO_SESSION = 0x8000000D,				// the sessionID is no longer valid -- log back in

            E_LONG_RUNNING_TXN = 0x8000000E,		// the request is performed asynchronously.  After
            // some time use client RID 40 to get the request
            // the results

            E_CANT_CONVERT_TO_UNICODE = 0x8000000F,	// string is not properly encoded.

            E_INVALID_SESSIONID = 0x80000010,		// session id isn't valid

            E_SATELLITE_NOT_CONNECTED = 0x80000011,

            E_DISCONNECTED_FROM_THREAD = 0x80000012,

            E_SATELLITES_NOT_SUPPORTED = 0x80000013,

            E_REQRESP_FORM_HEADER = 0x80000014,		// invoked if there is a problem with the 
                                                    // request header

            E_WRONG_APP = 0x80000015,				// request meant for a different app

            E_BAD_REQ_DATA = 0x80000016,			// request invalid

            E_SLAVE_NOT_MONITORING = 0x80000017,	// monitoring socket not correctly open

            rrPutDataRequest = 38,					// request ID of a computer's system details


        };

        /// <summary>
        /// Returns true only when a reply starting with "RC:" was parsed, even if retCode is an
        /// error, so callers must check retCode as well. Returns false for bad settings, transport
        /// failures, replies without the prefix or parse errors. With bRetryOnError the whole
        /// exchange is tried at most twice.
        /// </summary>
        public bool SendRequest(uint requestID, string xmlPayload, ref string returnedData, ref rrCode retCode, bool bRetryOnError, string caller)
        {
            // Preset so that any early return leaves retCode set to E_UNKNOWN.
            retCode = rrCode.E_UNKNOWN;

            // sHostServer must include the scheme, because the URI is built as host + ":" + port.
            if (null == sHostServer || sHostServer.Length < 2)
            {
                ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Host not set");
                return false;
            }

            if (0 == sPort || sPort > 65535)
            {
                ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Port not set");
                return false;
            }

            if (null == xmlPayload)
                xmlPayload = "";

            if (0 == requestID)
            {
                ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "RID not set");
                return false;
            }

            // These ServicePointManager settings apply to every HTTP request in the process, not
            // only to this one.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            int retryQty = 0;

            // retryQty counts finished attempts; the loop condition lets a second pass run only
            // when bRetryOnError is set.
            do
            {
                if (0 != retryQty)
                    ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), "Retrying previous failed call");

                try
                {
                    string uriString = string.Format("{0}:{1}/SIMPLEREQUEST?RID={2}", sHostServer, sPort, requestID);

                    Uri uri = new Uri(uriString);

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uriString);
                    req.CookieContainer = new CookieContainer();
                    // Each request gets its own CookieContainer filled from the shared one under a
                    // lock, because other threads may be sending at the same time.
                    lock (cookieContainer)
                    {
                        req.CookieContainer.Add(cookieContainer.GetCookies(uri));
                    }

                    req.UserAgent = "Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)";
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    req.KeepAlive = false;
                    req.Timeout = 30000;
                    req.Method = "GET";

                    byte[] postData = null;
                    if (bForceUTF8)
                    {
                        UTF8Encoding encoder = new UTF8Encoding();
                        postData = encoder.GetBytes(xmlPayload);
                    }
                    else
                    {
                        UnicodeEncoding encoder = new UnicodeEncoding();
                        postData = encoder.GetBytes(xmlPayload);
                    }

                    // An empty payload gives zero bytes and stays a GET; any content switches the
                    // request to a POST with a binary body.
                    if (0 != postData.Length)
                    {
                        req.Method = "POST";
                        req.ContentType = "application/octet-stream";
                        req.ContentLength = postData.Length;
                    }

                    // Once login has stored a session ID, every later request from any instance
                    // carries it in this header.
                    if (null != appSessionID && 0 != appSessionID.Length)
                        req.Headers.Add(String.Format("APP_SESSIONID:{0}",appSessionID));

                    if (0 != postData.Length)
                    {
                        using (Stream theUploadStream = req.GetRequestStream())
                            theUploadStream.Write(postData, 0, postData.Length);
                    }

                    string localReturn;
                    // GetResponse throws for timeouts and for non-success HTTP statuses; the outer
                    // catch logs it and the loop may retry.
                    using (WebResponse theResponse = req.GetResponse())
                    {
                        Stream receiveStream = theResponse.GetResponseStream();
                        StreamReader readStream = new StreamReader(receiveStream, new UTF8Encoding());

                        localReturn = readStream.ReadToEnd();	// get whole data, and parse it
                    }

                    // Cookies the server set are merged back so later requests from any thread
                    // send them.
                    lock (cookieContainer)
                    {
                        cookieContainer.Add(req.CookieContainer.GetCookies(uri));
                    }

                    if (0 == localReturn.IndexOf("RC:"))
                    {
                        int newlineIndex = localReturn.IndexOf("\n");

                        // rcVal is the text between "RC:" and the first newline. If the reply has
                        // no newline, Substring throws and the outer catch handles it.
                        string rcVal = localReturn.Substring(3, newlineIndex - 3);
                        try
                        {
                            // Parsed as decimal: "0" gives S_SUCCESS and "2147483662" gives
                            // 0x8000000E, E_LONG_RUNNING_TXN. returnedData is everything after the
                            // newline.
                            retCode = (rrCode)Convert.ToUInt32(rcVal);
                            returnedData = localReturn.Substring(newlineIndex + 1, localReturn.Length - (newlineIndex + 1));

                            if (retCode == rrCode.E_LONG_RUNNING_TXN)
                            {
                                if (RID_GET_LONG_RUNNING_TXN_RESULT == requestID)
                                {
                                    // catch infinite loops
                                    return true;
                                }

                                // Each pass reads the ASYNCREQID from the latest returnedData,
                                // asks RID 40 for the result, and stops when the code changes. The
                                // nested call overwrites returnedData and retCode, so a failed
                                // poll leaves E_UNKNOWN and ends the loop.
                                for (; ; )
                                {
                                    // must wait for a little bit -- take the request ID and ask for the long running results
                                    int requestIDPos = returnedData.IndexOf("<ASYNCREQID>");
                                    int requestIDPosEnd = returnedData.IndexOf("</ASYNCREQID>");

                                    if (-1 != requestIDPos && -1 != requestIDPosEnd)
                                    {
                                        // Skips past the opening tag so the substring holds only
                                        // the ID; for "<ASYNCREQID>77</ASYNCREQID>" it yields
                                        // "77".
                                        requestIDPos += 12;	// length of "<ASYNCREQID>"
                                        string aSyncRequestID = returnedData.Substring(requestIDPos,
                                                                        requestIDPosEnd - requestIDPos);
                                        SendRequest(RID_GET_LONG_RUNNING_TXN_RESULT, string.Format("<ASYNCREQID>{0}</ASYNCREQID>", aSyncRequestID),
                                                    ref returnedData, ref retCode, true, caller);

                                        if (rrCode.E_LONG_RUNNING_TXN != retCode)
                                            break;
                                    }
                                    else
                                    {
                                        RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), 
                                            "Got E_LONG_RUNNING_TXN but missing ASYNCREQID");

                                        break;
                                    }
                                }
                            }

                            // Logs error codes, including one left by the polling loop, but still
                            // returns true below because the reply was well formed.
                            if ((uint)retCode >= 0x80000000)
                            {
                                ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID),
                                    string.Format("HTTPRequest failed with code {2}.  Payload=[{0}].  RetData=[{1}].  Host={3}:{4}",
                                        xmlPayload, returnedData, retCode, sHostServer, sPort.ToString()));
                            }

                            // Example: login reply data "<SID>abc</SID>" stores "abc" as the
                            // session ID for all later requests.
                            if (rrCode.S_SUCCESS == retCode && RID_CLIENT_LOGIN == requestID)
                            {
                                int sidPos = returnedData.IndexOf("<SID>");
                                int sidPosEnd = returnedData.IndexOf("</SID>");
                                if (-1 != sidPos && -1 != sidPosEnd)
                                {
                                    sidPos += 5;	// length of "<SID>"
                                    appSessionID = returnedData.Substring(sidPos, sidPosEnd - sidPos);
                                }
                            }

                            return true;	// return from where we actually do things
                        }

                        catch (Exception e)
                        {
                            // After logging a parse failure, control falls through to the loop
                            // condition, so a retry happens only when bRetryOnError is set.
                            ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), 
                                string.Format("Exception parsing result from web: Msg={0}, Source={1}, Stack={2}.  rcVal={3}, Data={4}",
                                e.Message, e.Source, e.StackTrace, rcVal, localReturn));

                        
                        }
                    }
                    else
                    {
                        // The logged caller label includes the whole reply text, which helps when
                        // a proxy or error page answers instead of the server.
                        ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}] - data = {2}", caller, requestID, localReturn), 
                            "unrecognized response -- no RC:");

                        returnedData = "Error - Unrecognized Response";
                    }
                }
                catch (System.Exception e)
                {
                    // Catches transport failures such as DNS, connect, timeout or HTTP error
                    // status, and logs them with the host and port.
                    StringBuilder dbgString = new StringBuilder();
                    dbgString.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}", 
                        e.Message, e.Source, e.StackTrace, sHostServer, sPort.ToString());
                    ReqRespDNClient.Request.RecordErrMsg(string.Format("SendRequest[{0}:{1}]", caller, requestID), dbgString.ToString());
                }

            } while (bRetryOnError && (++retryQty) < 2);

            // Reached only when every allowed attempt failed without a parsed "RC:" reply.
            return false;
        }

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Set as the global ServicePointManager callback, so it decides for every HTTPS
            // connection in the process: any chain, name or availability error rejects the server.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);

            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }

        /// <summary>
        /// Log file used by RecordErrMsg; null or empty means console output only. Surrounding
        /// double quotes are stripped on first use.
        /// </summary>
        public static string sLogFilePath = null;

        // static section for path -- all apps should share this section and the one below:
        public static string sHostServer = "http://127.0.0.1";
        /// <summary>
        /// Must be set to a nonzero value before any send; 0 makes SendRequest fail with "Port not
        /// set".
        /// </summary>
        public static ushort sPort = 0;

        /// <summary>
        /// Shared by both unhandled-exception handlers so that only the first fatal error is
        /// logged.
        /// </summary>
        private static bool bFirstException = true;
        
        /// <summary>
        /// Cookies shared by all instances and threads; always accessed under
        /// lock(cookieContainer).
        /// </summary>
        private static CookieContainer cookieContainer = new CookieContainer();
        /// <summary>
        /// Session ID taken from a successful login reply and sent with every request after that,
        /// until another login replaces it.
        /// </summary>
        static private string appSessionID = null;

        static private object logWriteLockObj = new object();
        /// <summary>
        /// All output runs under one lock, so lines from different threads never interleave and the
        /// size check and delete cannot race with an append in this process.
        /// </summary>
        public static void RecordErrMsg(string caller, string msg)
        {
     
            lock (logWriteLockObj)
            {
                try
                {
                    // Only msg goes to the console; caller appears only in the file line.
                    Console.WriteLine(msg);
                }
                catch (System.Exception e)
                {
                }

                // A null caller or msg skips the file entirely, even though msg may already be on
                // the console.
                if (null != sLogFilePath && null != msg && null != caller)
                {
                    if (0 != sLogFilePath.Length)
                    {
                        try
                        {
                            // Removes quotes a path may carry when it comes from a quoted
                            // command-line argument, and stores the result back so this happens
                            // only once.
                            char[] ws = { '\"' };
                            sLogFilePath = sLogFilePath.Trim(ws);

                            FileInfo fi = new FileInfo(sLogFilePath);
                            // Once the file passes 8192000 bytes it is deleted and the append
                            // below starts a new one. If the file does not exist, FileInfo.Length
                            // throws and the catch ignores it.
                            if (fi.Length > 8192000)
                                fi.Delete();
                        }
                        catch (System.Exception e)
                        {
                            // it's ok -- if it opens ok the user can still continue to use skittle
                            // possibly this is because the log file doesn't exist from before.
                        }


                        try
                        {
                            StreamWriter sw = File.AppendText(sLogFilePath);
                            System.Diagnostics.Process myProcess = System.Diagnostics.Process.GetCurrentProcess();
                            int threadID = Thread.CurrentThread.ManagedThreadId;
                            // Line format: exe path(process id, T<managed thread id>): local time
                            // as "yyyy-MM-dd HH:mm:ss" (the "s" format with its T replaced by a
                            // space): caller: msg.
                            sw.WriteLine(string.Format("{0}({1}, T{2}): {3}: {4}: {5}",
                                myProcess.MainModule.FileName, myProcess.Id, threadID,
                                DateTime.Now.ToString("s").Replace('T', ' '),
                                caller, msg));

                            sw.Flush();
                            sw.Close();
                            sw.Dispose();
                        }
                        catch (System.Exception e)
                        {
                            // oh well -- file must be locked.
                        }
                    }
                }
            }
        }
    }
}
