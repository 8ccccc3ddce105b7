/*
 * Runs as a helper process that takes its host, port, shared slot size and name, three event
 * names, parent process id and log path from the command line. A loop waits on a named event and
 * reads a UTF-16 command from the shared slot. A plain command gets a ticket number written back
 * at once, and its work is queued on the thread pool. A "RETCODE|ticket" command instead gets back
 * the stored result for that ticket. Workers in ProcessReq split "VERB|arguments", tokenise the
 * arguments and route them to the chart, WMI, PDF/JPG, wave or ESX handlers, then store the result
 * under the ticket. A 15-minute timer or the parent's exit ends the loop; the timer path then
 * waits up to about five minutes for queued work.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Threading;
using System.Text;
using System.Net;
using CommandLine.Utility;
using PAHelper.MMF;
using ReqRespDNClient;
using NAudio.Wave;
using System.Diagnostics;

namespace PAHelper
{
    class Program
    {
        /// <summary>
        /// Main creates the map from the slot size and name arguments. m_dataStream is then a
        /// read-write view over the whole slot from offset 0, and the main loop both reads requests
        /// from it and writes replies to it.
        /// </summary>
        static MemoryMappedFile m_mmf = new MemoryMappedFile();
        public static MapViewStream m_dataStream = null;
       
        /// <summary>
        /// Cleared by StartShutdown from the timer thread or the parent-exit handler. The main loop
        /// checks it at least every 5 seconds because of its wait timeout.
        /// </summary>
        static bool bKeepRunning = true;
        
        /// <summary>
        /// Stays null until Main creates the named event. The timer is started before that, which
        /// is why StartShutdown tests it for null.
        /// </summary>
        static EventWaitHandle shuttingDownNotification = null;
        
        /// <summary>
        /// Counts queued or running requests. The main loop increments it before queueing,
        /// ProcessReq decrements it at the end, and the shutdown wait polls it.
        /// </summary>
        static int inProgressRequests = 0;
        /// <summary>
        /// Keyed by the upper-cased URL plus output extension, so concurrent PDF/JPG requests for
        /// the same page share one render and its status.
        /// </summary>
        static Dictionary<string, ReportStatus> m_pdfInProgress = new Dictionary<string, ReportStatus>();
        /// <summary>
        /// Maps ticket to result. UInt32.MaxValue marks a ticket whose work has not finished, and a
        /// worker replaces it with the handler's return value. Every access locks the dictionary
        /// itself, because the main loop and pool threads touch it concurrently.
        /// </summary>
        static Dictionary<uint, uint> m_returnValues = new Dictionary<uint, uint>();
        /// <summary>
        /// Pools one host object per connection ID across ESX requests. A request takes its entry
        /// out while using it and puts it back only after a query.
        /// </summary>
        static Dictionary<uint, VMWareClient.VMWareHost> m_esxHostMap = new Dictionary<uint, VMWareClient.VMWareHost>();


        /// <summary>
        /// Soft shutdown: the loop stops taking requests and Main still waits for in-flight work
        /// before returning.
        /// </summary>
        static void opTimeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Request.RecordErrMsg("PAHelper", "Timed out -- shutting down");

            StartShutdown(false);
        }

        /// <summary>
        /// Hard shutdown: StartShutdown(true) ends the process with Environment.Exit(1) without
        /// waiting for queued requests.
        /// </summary>
        static void parentProcess_Exited(object sender, EventArgs e)
        {
            Request.RecordErrMsg("PAHelper", "Parent shutdown -- shutting down NOW");

            StartShutdown(true);
        }

        /// <summary>
        /// The flag is cleared before the named event is set, so anything woken by the event
        /// already sees that running has stopped. Exit comes last, so the event is still signalled
        /// on the fast path.
        /// </summary>
        static void StartShutdown(bool bFastShutdown)
        {
            bKeepRunning = false;

            if (null != shuttingDownNotification)
                shuttingDownNotification.Set();

            if (bFastShutdown)
                Environment.Exit(1);
        }

        /// <summary>
        /// Any argument missing from the nine expected makes args[index] throw before anything is
        /// logged.
        /// </summary>
        static void Main(string[] args)
        {
            // don't run longer than 15 minutes
            System.Timers.Timer opTimeout = new System.Timers.Timer(15 * 60 * 1000);
            // The interval starts when the process starts, so the 15-minute limit counts startup
            // as well as request handling.
            opTimeout.Elapsed += new System.Timers.ElapsedEventHandler(opTimeout_Elapsed);
            opTimeout.Start();


            Request.EnableExceptionHandling();
            // Runs below normal priority, so chart, PDF and wave work yields the CPU to other
            // processes.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            // -1 is an infinite idle time, so pooled HTTP connections to the server are never
            // dropped for being idle.
            System.Net.ServicePointManager.MaxServicePointIdleTime = -1;
            // Certificate checks for every outgoing HTTPS call in the process go through
            // Request.ValidateServerCertificate.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(Request.ValidateServerCertificate);
            // Request bodies are sent without first waiting for a 100-Continue reply. With Nagle
            // off, small writes go out at once instead of being batched.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            // grab the args
            Request.sHostServer = args[0];
            // ToUInt16 throws on a non-numeric port or one above 65535.
            Request.sPort = Convert.ToUInt16(args[1]);
            // One size governs the map, the view and the per-request read buffer. Since requests
            // are UTF-16, a slot of 512 bytes holds at most 256 characters.
            uint memSlotSize = Convert.ToUInt32(args[2]);
            string memSlotName = args[3];
            string jobReadyName = args[4];
            string helperCompleteName = args[5];
            string shuttingDownName = args[6];
            int parentProcId = Convert.ToInt32(args[7]);
            Request.sLogFilePath = args[8];

            Request.RecordErrMsg("Helper", "Helper starting up");

            // create the memory mapped file that will be used for our communication
            m_mmf.Create(memSlotSize, memSlotName);
            // FileMapAllAccess is not FileMapRead, so the view is read-write, which the reply
            // write at the bottom of the loop needs.
            m_dataStream = m_mmf.MapView(MapAccess.FileMapAllAccess, 0, memSlotSize);

            // the jobReadyEvent is posted by the sender to indicate a request is waiting in the memory mapped file
            EventWaitHandle jobReadyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, jobReadyName);

            // the helperCompleteEvent is posted by us to indicate that the request is complete and there is response waiting in the memory mapped file
            EventWaitHandle helperCompleteEvent = new EventWaitHandle(true, EventResetMode.AutoReset, helperCompleteName);

            // the shuttingDownNotification is signaled when we are trying to exit cleanly -- then ProcessReq threads can exit as they see fit
            shuttingDownNotification = new EventWaitHandle(false, EventResetMode.AutoReset, shuttingDownName);

            // When the parent process exits, so does this one.  We listen for this event here.
            Process parentProc = Process.GetProcessById(parentProcId);
            // Exited fires only when EnableRaisingEvents is true. GetProcessById above throws if
            // no process has that id, so the parent must still be running at startup.
            parentProc.EnableRaisingEvents = true;
            parentProc.Exited += new EventHandler(parentProcess_Exited);

            // Next ticket number: 0 for the first queued request, then 1, and so on. Only the main
            // thread changes it, so it needs no lock.
            uint returnCodeKey = 0;

            // Collects elapsed milliseconds after each step of one iteration. It is logged only
            // when the whole iteration takes over 5 seconds.
            string traceString = "";
            while (bKeepRunning)
            {
                // The 5-second timeout lets the loop recheck bKeepRunning while idle. The event is
                // auto-reset, so each Set by the sender wakes exactly one pass.
                if (!jobReadyEvent.WaitOne(new TimeSpan(0,0,5), false))
                {
                    continue; // no requests in a given wait time - just try again
                }
                traceString = "";
                DateTime startTime = DateTime.Now;

                // there is request data waiting in the memory mapped file
                m_dataStream.Seek(0, System.IO.SeekOrigin.Begin);

                // read the request
                byte[] myBArray = new byte[memSlotSize];
                // The whole slot is read whatever the request's length; unused space comes back as
                // zero bytes.
                m_dataStream.Read(myBArray, 0, (int)memSlotSize);
                // Two bytes per character, so "RETCODE|3" fills 18 bytes and the rest decode to
                // '\0' characters.
                string requestCmd = System.Text.Encoding.Unicode.GetString(myBArray);
                // Dropping the trailing NULs leaves only the request text for the prefix test and
                // the split.
                requestCmd = requestCmd.TrimEnd('\0');
                traceString += string.Format("Read:{0}ms ", DateTime.Now.Subtract(startTime).TotalMilliseconds);

                // Stays UInt32.MaxValue for a RETCODE request with no key part or an unknown key,
                // which reads the same as a ticket still in progress.
                uint ret_code = UInt32.MaxValue;

                // Longer than 7 means there is something after "RETCODE". For "RETCODE|12" the
                // split gives key 12. A non-numeric key throws here, on the main thread.
                if (requestCmd.Length>7 && requestCmd.Substring(0,7)=="RETCODE")
                {
                    string[] cmdLine = requestCmd.Split('|');
                    if (cmdLine.Length>1)
                    {
                        uint requestedKey = Convert.ToUInt32(cmdLine[1]);
                        // Workers write results concurrently, so the lookup runs under the same
                        // lock.
                        lock(m_returnValues)
                        {
                            if (m_returnValues.ContainsKey(requestedKey))
                                ret_code = m_returnValues[requestedKey];
                        }
                    }
                    traceString += string.Format("GetRetCode:{0}ms ", DateTime.Now.Subtract(startTime).TotalMilliseconds);
                }
                else
                {
                    // The ticket is recorded as pending before the work is queued, so a poll that
                    // arrives first finds the entry, and the worker's write later replaces it.
                    ret_code = returnCodeKey;
                    lock (m_returnValues)
                    {
                        m_returnValues[ret_code] = UInt32.MaxValue;
                    }

                    // Increments after use, so the reply below carries the ticket that was just
                    // stored.
                    returnCodeKey++;
                    traceString += string.Format("SetRetCode:{0}ms ", DateTime.Now.Subtract(startTime).TotalMilliseconds);
                    // Counted before queueing, so the shutdown wait sees the request even if no
                    // pool thread has picked it up yet.
                    Interlocked.Increment(ref inProgressRequests);

                    CallParam param = new CallParam();
                    param.cmd = requestCmd;
                    param.returnCodeKey = ret_code;
                    // The loop does not wait for the work; the sender later polls with RETCODE and
                    // this ticket.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessReq), param);
                    traceString += string.Format("Queue:{0}ms ", DateTime.Now.Subtract(startTime).TotalMilliseconds);
                }

                // write the response - the return code (just 4 bytes)
                byte[] retCodeBytes = BitConverter.GetBytes(ret_code);
                // The reply overwrites only the first 4 bytes, in machine byte order. Ticket 5 is
                // written as 05 00 00 00 on a little-endian machine; the rest of the slot keeps
                // the old request bytes.
                m_dataStream.Seek(0, System.IO.SeekOrigin.Begin);
                m_dataStream.Write(retCodeBytes, 0, 4);
                traceString += string.Format("Write:{0}ms ", DateTime.Now.Subtract(startTime).TotalMilliseconds);

                // Signalled only after the write, so the sender reads a complete reply.
                helperCompleteEvent.Set();
                if (DateTime.Now.Subtract(startTime).TotalSeconds > 5)
                    Request.RecordErrMsg("SLOW ", traceString);

            } // loop + run while not shutting down

            // wait up to 5 minutes for the current requests to finish
            bool logFlag = true;
            // The pre-decrement allows at most 299 one-second sleeps, a little under five minutes.
            // Counting down 300, 299 and so on, the loop stops when --waitCount reaches 0.
            int waitCount=300;
            while (inProgressRequests != 0 && (--waitCount>0))
            {
                // The waiting message is logged once, not every second.
                if (logFlag)
                {
                    Request.RecordErrMsg("Helper", "Waiting for active requests to finish");
                    logFlag = false;
                }
                System.Threading.Thread.Sleep(1000);
            }

            // A non-zero count here means work was still running when Main returned.
            Request.RecordErrMsg("Helper", string.Format("Helper shutting down -- outstanding requests={0}", inProgressRequests));
        }

        /// <summary>
        /// Runs on a pool thread for one queued request. It parses "VERB|arguments", calls the
        /// matching handler and stores the handler's result under the request's ticket. An
        /// exception thrown in the try stores 0xFFFFFFFE instead. The in-progress count is
        /// decremented after the try, on the null path as well.
        /// </summary>
        private static void ProcessReq(object stateInfo)
        {
            if (null != stateInfo)
            {
                try
                {

                    CallParam param = (CallParam)stateInfo;

                    string cmd = param.cmd;


                    // Separate message cmd and inputstream into tokens
                    char[] messageSep = { '|' };
                    // Only parts 0 and 1 are used: "PDF|-A=x|y" passes only "-A=x" on. A request
                    // with no '|' throws at command_parts[1], and the catch stores 0xFFFFFFFE.
                    string[] command_parts = cmd.Split(messageSep);


                    // Parse the inputstream into cmline args
                    // Using space doesn't work because json strings contain spaces.
                    List<string> args = new List<string>();
                    // Splits on spaces and tabs outside double quotes and keeps the quotes inside
                    // the token. For example, -FILE="a b.wav" -DEV=1 gives the tokens -FILE="a
                    // b.wav" and -DEV=1. '!' takes no action, so it stays in the current token
                    // like any other character.
                    string incommingMessage = command_parts[1];
                    int startPtr = 0;
                    int ptr = 0;
                    int len = incommingMessage.Length;
                    bool inQuote = false;
                    while (ptr != len)
                    {
                        switch (incommingMessage[ptr])
                        {
                            case '"':
                                inQuote = !inQuote;
                                break;
                            case ' ':
                            case '\t':
                                if (!inQuote)
                                {
                                    // Runs of whitespace yield no empty tokens, because a token is
                                    // added only when at least one character lies past startPtr.
                                    if (ptr > startPtr)
                                        args.Add(incommingMessage.Substring(startPtr, ptr - startPtr));
                                    startPtr = ptr + 1;
                                }
                                break;

                            // ignore these delimiters
                            case '!':
                                break;
                        } // switch
                        ++ptr;
                    } // while

                    // Adds the final token, which has no trailing whitespace to end it.
                    if (ptr > startPtr)
                        args.Add(incommingMessage.Substring(startPtr, ptr - startPtr));

                    Arguments cmdLine = new Arguments(args.ToArray());


                    // Route the request
                    uint ret = 0;
                    // The verb match is exact and case-sensitive.
                    switch (command_parts[0])
                    {
                        case "CHART":
                            ret = HandleChartRequest(cmdLine);
                            break;

                        case "WMI":
                            ret = HandleWMIRequest(cmdLine);
                            break;


                        case "PDF":
                            ret = HandlePDFRequest(cmdLine);
                            break;

                        case "PLAYWAVE":
                            ret = HandlePlayWaveRequest(cmdLine);
                            break;

                        case "ESX":
                            ret = HandleGetESXInfo(cmdLine);
                            break;

                        default:
                            Request.RecordErrMsg("PAHelper:ProcessReq", string.Format("Unrecognized command: {0} from string {1}",command_parts[0], cmd));
                            // The same code is stored when a handler throws, so the sender cannot
                            // tell an unknown verb from a failed request.
                            ret = 0xFFFFFFFE;
                            break;
                    } // switch


                    lock(m_returnValues)
                    {
                        // Replaces the pending UInt32.MaxValue, so the sender's next RETCODE poll
                        // for this ticket gets the handler's result.
                        m_returnValues[param.returnCodeKey] = ret;
                    }
                }
                catch (Exception e)
                {
                    Request.RecordErrMsg("Helper.ProcessReq", string.Format("req={0}\r\nmsg={1}\r\nstack={2}", ((CallParam)stateInfo).cmd, e.Message, e.StackTrace));
                    lock (m_returnValues)
                    {
                        m_returnValues[((CallParam)stateInfo).returnCodeKey] = 0xFFFFFFFE;
                    }
                }

            }
            else
            {
                Request.RecordErrMsg("Helper.ProcessReq", "Got NULL params");
            }

            Interlocked.Decrement(ref inProgressRequests);
        }

        /// <summary>
        /// With INFO=CONNECT, tests a fresh connection and records 1 or 0. Otherwise it takes or
        /// creates the pooled host for CID, runs a STATIC or DYNAMIC query and pools the host
        /// again. Results and error fields go into an XML archive, which is sent as request 34 with
        /// the DEXID. It returns 0 after sending, 6 without a DEXID, and 5 when an exception
        /// escapes.
        /// </summary>
        private static uint HandleGetESXInfo(Arguments cmdLine)
        {
            // create our return object that we'll serialize and return
            XMLArchive xmlArchive = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // Set to empty before the try, so the DEXID check after the try has a defined value.
            string deviceID = "";

            try
            {
                string infoType = cmdLine["INFO"];
                string server = cmdLine["SERVER"];
                deviceID = cmdLine["DEXID"];

                // The connecting host is local to this branch and is never added to the pool. Any
                // Connect exception is swallowed and recorded as 0.
                if (infoType == "CONNECT")
                {
                    VMWareClient.VMWareHost host = new VMWareClient.VMWareHost(server);
                    host.AutomaticallyRefreshStaleConnection = true;
                    host.IgnoreCertificateErrors = false;

                    // try to connect
                    bool connected = false;
                    try
                    {
                        host.Connect();
                        if (host.ConnectionState == VMWareClient.ConnectionState.Connected)
                            connected = true;
                    }
                    catch (Exception)
                    {
                    }

                    xmlArchive.WriteToArchive("RES", (uint)(connected ? 1 : 0));
                }
                else
                {
                    // A non-numeric CID throws into the outer catch, which returns 5.
                    uint connectionID = Convert.ToUInt32(cmdLine["CID"]);

                    string user = cmdLine["USER"];
                    string pw = cmdLine["PW"];

                    VMWareClient.VMWareHost host = null;

                    // see if we have this in our map or not
                    lock (m_esxHostMap)
                    {
                        // Removing the entry while it is in use means a second concurrent request
                        // for the same CID builds its own host instead of sharing this one.
                        // Whichever finishes last is the one left in the pool.
                        if (m_esxHostMap.ContainsKey(connectionID))
                        {
                            host = m_esxHostMap[connectionID];
                            m_esxHostMap.Remove(connectionID);
                        }
                    }

                    bool bOkToQuery = true;

                    // A login happens only for a newly built host. A pooled host is reused with
                    // whatever session it already holds.
                    if (null == host)
                    {
                        // we haven't seen this server before, create it
                        // we'll add it to our pool at the end
                        host = new VMWareClient.VMWareHost(server);
                        host.AutomaticallyRefreshStaleConnection = true;
                        host.IgnoreCertificateErrors = false;

                        try
                        {
                            host.Connect();
                        }
                        catch (Exception e)
                        {
                            // ERRID 1 is a failed connect, 2 a failed login and 3 any other
                            // exception. Login is still tried after a failed connect.
                            xmlArchive.WriteToArchive("ERRID", (uint)1);
                            xmlArchive.WriteToArchive("ERRINFO", e.Message);
                            bOkToQuery = false;
                        }

                        if (0 != user.Length)
                        {
                            try
                            {
                                host.Login(user, pw);
                            }
                            catch (Exception e)
                            {
                                xmlArchive.WriteToArchive("ERRID", 2);
                                xmlArchive.WriteToArchive("ERRINFO", e.Message);
                                bOkToQuery = false;
                            }
                        }
                    }

                    // we should have the host by now
                    if (bOkToQuery)
                    {
                        if (infoType == "STATIC")
                        {
                            // The .Value reads below throw on a null field; the outer catch then
                            // returns 5 and the host does not go back into the pool.
                            host.QueryStaticHostInformation();

                            xmlArchive.WriteToArchive("PROD", host.VMWareProductName);
                            xmlArchive.WriteToArchive("PRODv", host.VMWareVersion);

                            // Zero-padded to a four-digit year and two-digit month, day, hour,
                            // minute and second, joined by 'T'.
                            xmlArchive.WriteToArchive("BOOTUTC", string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
                                           host.BootTimeUTC.Value.Year,
                                           host.BootTimeUTC.Value.Month,
                                           host.BootTimeUTC.Value.Day,
                                           host.BootTimeUTC.Value.Hour,
                                           host.BootTimeUTC.Value.Minute,
                                           host.BootTimeUTC.Value.Second)); // iso 8601

                            xmlArchive.WriteToArchive("CPUm", host.CpuModel);
                            xmlArchive.WriteToArchive("CPUc", (uint)host.NumberOfCpuPackages.Value);
                            xmlArchive.WriteToArchive("CPUs", (uint)host.CpuMhz.Value);
                            xmlArchive.WriteToArchive("MEMi", (uint)host.MemoryInstalledMB.Value);

                            xmlArchive.WriteToArchive("MBVendor", host.SystemVendor);
                            xmlArchive.WriteToArchive("MBModel", host.SystemModel);
                        }
                        else
                            if (infoType == "DYNAMIC")
                            {
                                host.QueryVariableHostInformation();
                                host.QueryVirtualMachineInformation();

                                xmlArchive.WriteToArchive("CPUp", (uint)host.CpuUsagePercentage.Value);
                                xmlArchive.WriteToArchive("MEMp", (uint)host.MemoryUsagePercentage.Value);
                                xmlArchive.WriteToArchive("RVMc", (uint)host.RunningVirtualMachineCount.Value);
                                xmlArchive.WriteToArchive("IVMc", (uint)host.VirtualMachineCount.Value);
                            }
                            else
                            {
                                // An unknown type leaves the archive with no host data, yet the
                                // host is still pooled and the archive still sent.
                                Request.RecordErrMsg("HandleGetESXInfo", string.Format("Unrecognized infoType of {0}", infoType));
                            }

                        lock (m_esxHostMap)
                        {
                            // The only place a host enters the pool, and only after a query
                            // attempt.
                            m_esxHostMap[connectionID] = host;
                        }
                    }

                } // processing of	known hosts
            } // for trying to figure out ESX type
            catch (Exception e)
            {
                Request.RecordErrMsg("HandleGetESXInfo", e.Message);
                xmlArchive.WriteToArchive("ERRID", 3);
                xmlArchive.WriteToArchive("ERRINFO", e.Message);
                // The error fields written just above are never sent, because this returns before
                // the send.
                return 0x00000005; // hardcode this for now - ESXErrBadData
            }

            if (null != deviceID && deviceID.Length > 0)
            {
                Request req = new Request();
                string outXML = null;
                Request.rrCode rc = Request.rrCode.S_SUCCESS;
                // The reply text and rc are not examined, so 0 is returned whether or not the send
                // succeeded.
                req.SendRequest(34, string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", deviceID, xmlArchive.GetXML()), ref outXML, ref rc, true, "HandleGetESXInfo");
                return 0;
            }
            else
                return 0x00000006; // hardcode this - ESXErrNoDexID


        }

      

        /// <summary>
        /// Plays a wave file on the calling pool thread and blocks it until playback ends or about
        /// 61.5 seconds pass: 120 polls of 500 ms, then a 1.5-second pause. It returns 0 on success
        /// and 0x80000008 on any failure.
        /// </summary>
        private static uint HandlePlayWaveRequest(Arguments cmdLine)
        {
            string fileName = "";
            WaveStream mainOutputStream = null;
            WaveChannel32 channel = null;
            try
            {
                fileName = cmdLine["FILE"];
                int iDevId = 0;
                try
                {
                    // A missing or non-numeric DEV leaves 0 and so selects the DirectSound path.
                    // Only zero versus non-zero matters here.
                    iDevId = Convert.ToInt16(cmdLine["DEV"]);
                }
            catch (System.Exception)
                {
                }

                WaveCallbackInfo waveCallbackInfo = WaveCallbackInfo.NewWindow();
                IWavePlayer waveOutDevice = null;
                if (0 == iDevId)
                    waveOutDevice = new DirectSoundOut(300); // 300ms of buffer
                else
                {
                    waveOutDevice = new WaveOut(waveCallbackInfo);
                    ((WaveOut)waveOutDevice).DesiredLatency = 300; // 300ms of buffer
                }

                mainOutputStream = new WaveFileReader(fileName);
                // Non-PCM input is converted to PCM and then block-aligned. Any width other than
                // 16 bits is then converted. For example, 8-bit mono at 22050 Hz becomes 16-bit
                // mono at 22050 Hz.
                if (mainOutputStream.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
                {
                    mainOutputStream = WaveFormatConversionStream.CreatePcmStream(mainOutputStream);
                    mainOutputStream = new BlockAlignReductionStream(mainOutputStream);
                }
                if (mainOutputStream.WaveFormat.BitsPerSample != 16)
                {
                    var format = new WaveFormat(mainOutputStream.WaveFormat.SampleRate,
                                                16, mainOutputStream.WaveFormat.Channels);
                    mainOutputStream = new WaveFormatConversionStream(format, mainOutputStream);
                }

                // Wraps the 16-bit PCM stream as the 32-bit float stream that is handed to the
                // output device.
                channel = new WaveChannel32(mainOutputStream);

                waveOutDevice.Init(channel);
                Request.RecordErrMsg("Helper.HandlePlayWaveRequest", fileName);

                waveOutDevice.Play();

                // 120 polls of 500 ms cap the wait at 60 seconds, even for longer files.
                int maxRun = 120;
                while ((waveOutDevice.PlaybackState == PlaybackState.Playing) &&
                        (maxRun > 0))
                {
                    --maxRun;
                    System.Threading.Thread.Sleep(500);
                }

                // give the device driver a bit of time to finish playing the tone
                Thread.Sleep(1500);

                // The device is stopped before the streams it reads from are closed and disposed.
                waveOutDevice.Stop();

                mainOutputStream.Close();
                channel.Close();
                waveOutDevice.Dispose();
                mainOutputStream.Dispose();
                channel.Dispose();

                return 0;
            }
            catch (Exception e)
            {
                    Request.RecordErrMsg("Helper.HandlePlayWaveRequest", string.Format("Exception: {0}, Stack={1}, filename={2}", e.Message, e.StackTrace, fileName));
                // Only one of the two is disposed: channel wraps mainOutputStream, so disposing it
                // covers the inner stream.
                if (null != channel)
                    channel.Dispose();
                else if (null != mainOutputStream)
                    mainOutputStream.Dispose();
                return 0x80000008; // device in use (as a plug-in failure) so that the system ignores us
            }
        }

        /// <summary>
        /// Fetches the device's data with request 35, renders a chart from that XML, and returns
        /// 0x80000007 if the renderer reports an error text. The rc from the fetch is not examined.
        /// </summary>
        private static uint HandleChartRequest(Arguments cmdLine)
        {
            string deviceID = cmdLine["DEXID"];

            // get the device data
            Request request = new Request();
            string strData = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            // strData receives the XML reply that the chart is built from.
            request.SendRequest(35, string.Format("<DEXID>{0}</DEXID>", deviceID), ref strData, ref rc, true, "HandleChartRequest-GetData");

            // make the chart
            ChartsDN.CreateChartsClass gc = new ChartsDN.CreateChartsClass();
            // give time for DB changes to flush
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(300));
            // The start and end markers bracket the render in the log, between the two 300 ms
            // pauses.
            Request.RecordErrMsg("Helper.HandleChartRequest", "Start");
            string err = "";
            gc.CreateGraphicForReportFromXML(strData, ref err);
            Request.RecordErrMsg("Helper.HandleChartRequest", "End");
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(300));

            // Only the renderer's err text decides failure; a throw from it reaches ProcessReq's
            // catch instead.
            if (0 != err.Length)
            {
                Request.RecordErrMsg("Helper.HandleChartRequest", err);
                return 0x80000007;
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 whenever the call returns, so a WMI failure shows only as an exception, which
        /// ProcessReq turns into 0xFFFFFFFE.
        /// </summary>
        private static uint HandleWMIRequest(Arguments cmdLine)
        {
            PAWMI.GetWMI wmi = new PAWMI.GetWMI();
            wmi.HandleWMIRequest(cmdLine["DEXID"]);
            return 0;
        }

        /// <summary>
        /// Renders a URL to a JPG or PDF file. Concurrent requests for the same URL and type share
        /// one render: a later caller waits while it runs, or copies its output if it finished
        /// under 15 seconds ago. It returns 0, or 0x80000008 when the converter throws.
        /// </summary>
        private static uint HandlePDFRequest(Arguments cmdLine)
        {
            string url = cmdLine["URL"];
            string outfile = cmdLine["FILEOUT"];
            string delayString = cmdLine["DELAY"];
            // A non-numeric DELAY throws to ProcessReq. Zero or a negative value is raised to 1
            // below, so DELAY=0 becomes a delay of 1.
            int delay = Convert.ToInt32(delayString);
            if (delay < 1)
                delay = 1;

            uint ret = 0;

            Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("URL=[{0}] FO=[{1}] DELAY=[{2}]", url, outfile, delayString));

            // see if we need to make the same file again
            string extension = Path.GetExtension(outfile).ToLower();

            // The URL followed by the lowercased extension, all upper-cased. Two requests for the
            // same page and file type share a key even when their output paths differ.
            string sKey = url + extension;
            sKey = sKey.ToUpper();

            ReportStatus reportStatus;
            // Each pass ends in one of three ways. With no entry, this call claims the key with an
            // in-progress status and breaks out to render. With an in-progress entry, it sleeps 5
            // seconds and looks again. With a finished entry, it reuses the output if fresh;
            // otherwise it removes the entry so the next pass claims it.
            while (true)
            {
                reportStatus = new ReportStatus();
                bool bCreateNew = false;
                lock (m_pdfInProgress)
                {
                    if (m_pdfInProgress.ContainsKey(sKey))
                        reportStatus = m_pdfInProgress[sKey];
                    else
                    {
                        bCreateNew = true;
                        reportStatus.bInProgress = true;
                        reportStatus.outputLocation = outfile;
                        m_pdfInProgress.Add(sKey, reportStatus);
                    }
                }

                if (bCreateNew)
                    break;  // make the report again
                else
                {
                    if (reportStatus.bInProgress)
                    {
                        //wait until it is done
                        //we will check again to get the new report status
                        //this sleep will #throttle our "spin" loop
                        System.Threading.Thread.Sleep(5 * 1000);
                    }
                    else
                    {
                        // see if this report is fresh and we can use it instead of recreating it.

                        if ((DateTime.Now - reportStatus.finishedTime).TotalSeconds < 15)
                        {
                            // the report was fresh, use this output
                            try
                            {
                                // Overwrites any file already at outfile. If the copy throws, the
                                // code falls through to drop the entry and render again.
                                File.Copy(reportStatus.outputLocation, outfile, true);
                                Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("Reusing fresh output for URL=[{0}]", outfile));
                                return ret; // done
                            }
                            catch (Exception)
                            {
                                // there ws a file problem with the freshly made report
                                // continue on and recreate the report
                            }
                        }

                        lock (m_pdfInProgress)
                        {
                            // Looked up again under the lock, because another thread may have
                            // claimed or replaced the entry since the first check.
                            if (m_pdfInProgress.ContainsKey(sKey))
                            {
                                reportStatus = m_pdfInProgress[sKey];
                                if (!reportStatus.bInProgress)
                                {
                                    // this wasn't fresh, remove it and let another process re-generate this report
                                    m_pdfInProgress.Remove(sKey);
                                }
                                // else, it is in progress, that's great, we'll just loop and ultimately wait for the in-progress
                                // thread to finish
                            }
                        }
                    }
                }
            }

            // Extensions other than .jpg, .jpeg and .pdf run neither converter, yet the entry is
            // still marked finished and 0 is returned.
            if (".jpg" == extension || ".jpeg" == extension)
            {
                Winnovative.WnvHtmlConvert.ImgConverter imgConverter = new Winnovative.WnvHtmlConvert.ImgConverter();

                // Sets the license key
                imgConverter.LicenseKey = "YOUR-WINNOVATIVE-LICENSE-KEY";

                // Enable the JavaScript support
                imgConverter.ScriptsEnabled = true;

                // Enable the ActiveX support
                imgConverter.ActiveXEnabled = true;

                // HTML is from a remote web site
                imgConverter.InternetSecurityZone = Winnovative.WnvHtmlConvert.InternetSecurityZone.INTERNET;

                // Set the delay
                imgConverter.ConversionDelay = delay;

                try
                {
                    Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)", string.Format("Starting save of [{0}] from [{1}]", outfile, url));
                    // ConversionDelay was set from the clamped delay, which is at least 1.
                    imgConverter.SaveImageFromUrlToFile(url, System.Drawing.Imaging.ImageFormat.Jpeg, outfile);
                    Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)", string.Format("Finished save of [{0}] from [{1}]", outfile, url));
                }
                catch (Exception e)
                {
                    ret = 0x80000008; // device in use (as a plug-in failure) so that the system ignores us
                    Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)", string.Format("Exception: {0}, Stack={1}, URL={2}", e.Message, e.StackTrace, url));
                }
            }

            if (".pdf" == extension)
            {
                Winnovative.WnvHtmlConvert.PdfConverter converter = new Winnovative.WnvHtmlConvert.PdfConverter();

                // Sets the license key
                converter.LicenseKey = "YOUR-WINNOVATIVE-LICENSE-KEY";

                // Set the PDF document options
                converter.PdfSecurityOptions.CanCopyContent = true;
                converter.PdfSecurityOptions.CanPrint = true;
                converter.PdfDocumentOptions.GenerateSelectablePdf = true;
                converter.PdfDocumentOptions.EmbedFonts = false;
                converter.PdfDocumentOptions.ShowFooter = false;
                converter.PdfDocumentOptions.ShowHeader = false;
                converter.PdfDocumentOptions.TopMargin = 10;
                converter.PdfDocumentOptions.RightMargin = 10;
                converter.PdfDocumentOptions.LeftMargin = 10;
                converter.PdfDocumentOptions.BottomMargin = 10;
                converter.PdfDocumentOptions.PdfPageSize = Winnovative.WnvHtmlConvert.PdfPageSize.A4;
                converter.PdfDocumentOptions.PdfPageOrientation = Winnovative.WnvHtmlConvert.PDFPageOrientation.Portrait; // portrait for now
                // Links in the rendered page are not kept as live links in the PDF.
                converter.PdfDocumentOptions.LiveUrlsEnabled = false;

                // Set the delay
                converter.ConversionDelay = delay;
                converter.NavigationTimeout = 60; // moving up from a default of 45 seconds
                // Set through the class rather than this instance, so the 60-second layout limit
                // applies to every PDF converter in the process.
                Winnovative.WnvHtmlConvert.PdfConverter.LayoutHtmlTimeoutSec = 60;
        

                // HTML is from a remote web site
                converter.ActiveXEnabled = true;
                converter.InternetSecurityZone = Winnovative.WnvHtmlConvert.InternetSecurityZone.INTERNET;
                converter.ScriptsEnabled = true;
                converter.BehaviorsEnabled = false;
                converter.BinaryBehaviorsEnabled = false;

                

                    // handle relative URLs correctly
                    try
                    {
                        // Keeps everything up to and including the last '/':
                        // ".../reports/page.asp" gives ".../reports/". A URL with no '/' gives an
                        // empty base, because -1 + 1 is 0.
                        string baseUrl = url.Substring(0, url.LastIndexOf('/') + 1); // remove the pageName.asp from base because WnvHtml adds it
                        Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("Starting save of [{0}] from [{1}], base=[{2}]", outfile, url, baseUrl));
                        converter.SavePdfFromUrlToFile(url, outfile, baseUrl);
                        Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("Finished save of [{0}] from [{1}]", outfile, url));
                    }
                    catch (Exception e)
                    {
                        ret = 0x80000008; // device in use (as a plug-in failure) so that the system ignores us
                        Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("Exception: {0}, Stack={1}, URL={2}", e.Message, e.StackTrace, url));
                    }
               
            }
            // Stamped on failure too, so a failed render counts as fresh for 15 seconds. A request
            // in that window tries to copy its output and renders again if the copy throws.
            reportStatus.finishedTime = DateTime.Now;
            reportStatus.bInProgress = false;
            lock (m_pdfInProgress)
            {
                // Written back under the lock, so callers waiting in the loop see the finished
                // status on their next pass.
                m_pdfInProgress[sKey] = reportStatus;//is report still in progress
            }

            return ret;
        }
    }
}
