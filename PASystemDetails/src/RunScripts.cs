/*
 * Gathers a snapshot of one computer's state by running embedded PowerShell scripts, then sends
 * the result as one JSON document through ReqRespDNClient. StartScripts drives the run in a fixed
 * order: arm a kill timer, read the command-line options into fields (target computer, log path,
 * CID, host and port), run six collectors, then build and send the JSON and exit the process. Each
 * collector calls LoadRunScript, which runs one script in a fresh runspace with $computername set.
 * The collector then walks the returned arrays of name/value pairs and maps each name through
 * ConvertPSNameToClassName onto fields of result objects. BuildReturnString serializes those
 * objects together with the error-level log text gathered in errorLog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;
using System.Threading;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using System.Reflection;
using System.IO;

namespace PASystemDetails
{
    /// <summary>
    /// Keeps all run state in instance fields, so one instance serves one run; only the kill timer
    /// is static.
    /// </summary>
    public class RunScripts
    {
        /// <summary>
        /// Prefixes that Logging switches on. NORMAL lines are written without a prefix, while
        /// DEBUG and ERROR lines carry one. Only ERROR lines are also copied into errorLog for the
        /// returned JSON.
        /// </summary>
        const string LOGGING_NORMAL = "NOMAL:";
        const string LOGGING_ERROR = "ERROR:";
        const string LOGGING_DEBUG = "DEB:";

        /// <summary>
        /// Process exit codes. CloseApp exits with the first, both after a normal run and when the
        /// kill timer fires; the catch in StartScripts uses the second.
        /// </summary>
        const int EXIT_CODE_GOOD = 0;
        const int EXIT_CODE_ERROR = 1;
        /// <summary>
        /// Armed by StartTimer and stopped by StartScripts once the data has been sent.
        /// </summary>
        static System.Timers.Timer timer;
        /// <summary>
        /// Filled by BuildReturnString and sent by PutParametersUsingTicket.
        /// </summary>
        string returnJSONString = "";
        /// <summary>
        /// Accumulates every ERROR-level log line, each followed by a literal backslash-r
        /// backslash-n escape. It is embedded as log_entries in the returned JSON when not empty.
        /// </summary>
        public string errorLog = "";
        /// <summary>
        /// Run-time limit for the kill timer in milliseconds: 180000 ms is three minutes.
        /// </summary>
        double killTime = 180000;
        /// <summary>
        /// Set from the LOG option; logging becomes true only when LOG is given, so log lines reach
        /// a file only then.
        /// </summary>
        public string logLocation = "";
        bool logging;

        /// <summary>
        /// Value of the CID option, written as compID at the start of the JSON properties.
        /// </summary>
        string compID = "";
        /// <summary>
        /// Computer the scripts target, handed to each script as $computername; it defaults to this
        /// machine's name.
        /// </summary>
        string requestedComp = "";

        //============================================================================
        //============================================================================
        // these lists hold the objects serialized into the returned properties
        List<object> diskInformation;
        /// <summary>
        /// CPUInformation and DriveInformation2 create these lists fresh before filling them.
        /// ScheduledTasks2 creates tasksList only when its first well-formed row arrives. A list
        /// still null at send time leaves its key out of the JSON.
        /// </summary>
        List<object> cpuList;
        List<object> tasksList;

        //============================================================================
        //============================================================================
        WindowsUpdates wu;
        /// <summary>
        /// BuildReturnString serializes each of wu, avs and si once when it is non-null. avs is
        /// replaced at the start of every antivirus row, so only the object from the last row is
        /// sent. ci, di and st are per-row objects that the collectors add to the lists above.
        /// </summary>
        AnitVirusStatus avs;
        SystemInfomation si;
        CPUInfomation ci;
        DriveInfomation di;
        ScheduledTasks st;

        /// <summary>
        /// OpenPipeline replaces both for every script and ClosePipeline disposes them, so no two
        /// script runs share a runspace.
        /// </summary>
        Runspace runspace;
        Pipeline pipeline;

        public RunScripts() { }

        //============================================================================
        //============================================================================
        public string StartScripts()
        {
            // The steps must run in this order. The timer is armed first so that a hung script
            // cannot keep the process alive past killTime. Options are parsed before any collector
            // uses requestedComp. Sending comes last because BuildReturnString reads the
            // collectors' fields. Each collector catches its own exceptions, so a failing script
            // only drops its own section.
            try
            {
                Logging(LOGGING_NORMAL, null, "Starting PASystemDetails");
                StartTimer();
                GetParametersUsingTicket();

                WindowsSystemUpdates();
                AntiVirusStatus();
                SystemInformation();
                CPUInformation();
                DriveInformation2();
                ScheduledTasks2();

                // Serializes the collected fields and sends them; a failed send is only logged
                // inside this call.
                PutParametersUsingTicket();

                timer.Stop();
                CloseApp();
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above ends the process with the error code
                // instead of the good one.
                Logging(LOGGING_ERROR, ex, "Exception StartScripts Error Code: " + EXIT_CODE_ERROR);
                System.Environment.Exit(EXIT_CODE_ERROR);
            }

            return " ";
        }

        #region CollectData

        //============================================================================
        //============================================================================
        bool GetParametersUsingTicket()
        {
            // Reads options through CommandLine.Utility.Arguments, indexed by option name, where
            // an absent option gives null. LOG is read first so the debug lines below already
            // reach the file. Returns false when the port is 0 (without reading HOST) and when
            // HOST is missing. Exceptions also give false, for example a PORT value that
            // Convert.ToUInt16 cannot parse or that exceeds 65535.
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Started GetParametersUsingTicket");
                string[] arguments = Environment.GetCommandLineArgs();

                // Receives the full argument array, including the executable path that
                // Environment.GetCommandLineArgs puts first.
                CommandLine.Utility.Arguments parsedParameters = new CommandLine.Utility.Arguments(arguments);

                if (parsedParameters["LOG"] != null)
                {
                    logging = true;
                    logLocation = parsedParameters["LOG"];
                    Logging(LOGGING_DEBUG, null, string.Format("PASystemDetails -> LogFileLocation={0}", logLocation));
                }

                if (parsedParameters["COMPUTER"] != null)
                {
                    requestedComp = parsedParameters["COMPUTER"];

                    // "." is taken as the local machine, the same as leaving COMPUTER out.
                    if (requestedComp == ".") requestedComp = System.Environment.MachineName;
                }
                else
                    requestedComp = Environment.MachineName;
                Logging(LOGGING_DEBUG, null, string.Format("PASystemDetails -> Computor={0}", requestedComp));

                if (parsedParameters["CID"] != null)
                {
                    compID = parsedParameters["CID"];
                    Logging(LOGGING_DEBUG, null, string.Format("PASystemDetails -> compID={0}", compID));
                }

                if (parsedParameters["PORT"] != null)
                {
                    // Port and host are stored in static fields of ReqRespDNClient.Request rather
                    // than in this class.
                    ReqRespDNClient.Request.sPort = Convert.ToUInt16(parsedParameters["PORT"]);
                    Logging(LOGGING_DEBUG, null, string.Format("PASystemDetails -> Port={0}", ReqRespDNClient.Request.sPort));

                }
                // This check runs whether or not PORT was given, so a zero port from any source
                // stops parsing here.
                if (ReqRespDNClient.Request.sPort == 0)
                {
                    Logging(LOGGING_DEBUG, null, string.Format("PASystemDetails -> Bad Port {0}", ReqRespDNClient.Request.sPort));
                    return false;
                }

                if (parsedParameters["HOST"] != null)
                {
                    ReqRespDNClient.Request.sHostServer = parsedParameters["HOST"];
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> Missing host");
                    return false;
                }

                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finished GetParametersUsingTicket");
                return true;
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception GetParametersUsingTicket");
                return false;
            }
        }

        //============================================================================
        //============================================================================
        private bool PutParametersUsingTicket()
        {
            // Builds returnJSONString first and then sends it with the put-data request code.
            // SendRequest reports failure through its bool result; errorString and errorCode are
            // passed by reference but not read here.
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Starting PutParametersUsingTicket");

                BuildReturnString();

                string errorString = "";

                ReqRespDNClient.Request request = new ReqRespDNClient.Request();
                ReqRespDNClient.Request.rrCode errorCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                if (!request.SendRequest((uint)ReqRespDNClient.Request.rrCode.rrPutDataRequest, returnJSONString, ref errorString, ref errorCode, true, "PASystemDetails-PutData"))
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> PutParametersUsingTicket can't send returnJSONString");
                    return false;
                }

                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finished PutParametersUsingTicket");
                return true;
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception PutParametersUsingTicket");
                return false;
            }
        }


        //============================================================================
        //============================================================================
        void OpenPipeline()
        {
            // Creates a new local runspace, opens it and creates one pipeline in it, overwriting
            // both fields. A failure is only logged, so LoadRunScript's next use of the fields
            // throws inside its own try and it returns null.
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Starting OpenPipeline");

                runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                pipeline = runspace.CreatePipeline();

                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finished OpenPipeline");
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, string.Format("Exception OpenPipeline"));
            }
        }

        //============================================================================
        //============================================================================
        void ClosePipeline()
        {
            // Stops and disposes the pipeline before closing and disposing the runspace that owns
            // it. Any exception is logged and swallowed, so the finally block in LoadRunScript can
            // still go on to close the reader.
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Starting ClosePipeline");

                pipeline.Stop();
                pipeline.Dispose();

                runspace.Close();
                runspace.Dispose();
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finished ClosePipeline");

            }
            catch (Exception ex)
            {

                Logging(LOGGING_ERROR, ex, string.Format("Exception ClosePipeline"));

            }
        }

        //============================================================================
        //============================================================================
        Collection<PSObject> LoadRunScript(string fileName)
        {
            // Runs one embedded script and returns its output, or null when any step throws; every
            // collector treats null as no data. fileName is a manifest resource name, so the
            // script text comes from inside this assembly, not from disk. A missing resource makes
            // GetManifestResourceStream return null, the StreamReader constructor then throws, and
            // the result stays null. The finally block closes the pipeline and the reader on both
            // paths.
            Collection<PSObject> results = null;
            StreamReader streamReader = null;
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Starting LoadRunScript");

                StringBuilder stringBuilder = new StringBuilder();

                OpenPipeline();

                streamReader = new StreamReader(Assembly.GetExecutingAssembly().
                    GetManifestResourceStream(fileName));

                // Set on the runspace before Invoke so the script sees the target computer as
                // $computername.
                runspace.SessionStateProxy.SetVariable("computername", requestedComp);

                // The whole resource is read as one string and added as a single script.
                pipeline.Commands.AddScript(streamReader.ReadToEnd());

                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Pipeline Commands read in");

                // Invoke runs synchronously on this thread; a script that never returns is ended
                // only when the kill timer exits the process.
                results = pipeline.Invoke();

                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finished LoadRunScript");
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "PASystemDetails -> Exception in LoadRunScript");

            }
            finally
            {
                ClosePipeline();

                if (streamReader != null)
                {
                    streamReader.Close();
                    streamReader.Dispose();
                }
            }
            return results;
        }

        //============================================================================
        //============================================================================
        void WindowsSystemUpdates()
        {
            // Each result row is expected to be a two-element array of name and value. Rows named
            // update_session_error or reliability_records_error carry error text and are logged.
            // Every other row's value is converted to UInt16, and the first such row creates wu.
            // The critical, important and optional counts are summed; for example 3, 5 and 2 give
            // total_count 10. A sum above 65535 makes Convert.ToUInt16 throw, and the outer catch
            // logs it.
            try
            {
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Starting WindowsSystemUpdates on {0}", requestedComp));

                string scriptTextFileLocation = @"PASystemDetails.Script_WindowsUpdates.txt";

                Collection<PSObject> results;
                string tempString;
                bool hasValues = false;
                UInt16 totalUpdates = 0;


                // A null result means the script or its runspace failed, which LoadRunScript has
                // already logged.
                results = LoadRunScript(scriptTextFileLocation);

                if (results != null)
                {
                    foreach (PSObject item in results)
                    {
                        // Row names arrive as PowerShell property names in CamelCase and are
                        // turned into lower-case words joined by underscores before matching.
                        tempString = ConvertPSNameToClassName(((Object[])item.BaseObject)[0].ToString());

                        UInt16 tempValue = 0;
                        string tempErrorString = "";
                        // Error rows skip the numeric conversion because their value is text.
                        if (tempString != "update_session_error" && tempString != "reliability_records_error")
                        {
                            tempValue = Convert.ToUInt16(((Object[])item.BaseObject)[1]);

                            if (!hasValues)
                            {
                                hasValues = true;
                                wu = new WindowsUpdates();
                            }
                        }
                        else
                        {
                            tempErrorString = CleanUpString(((Object[])item.BaseObject)[1].ToString());
                        }

                        switch (tempString)
                        {
                            case "critical_count":
                                totalUpdates = Convert.ToUInt16(totalUpdates + tempValue);
                                break;

                            case "important_count":
                                totalUpdates = Convert.ToUInt16(totalUpdates + tempValue);
                                break;

                            case "optional_count":
                                totalUpdates = Convert.ToUInt16(totalUpdates + tempValue);
                                break;

                            case "update_session_error":
                                Logging(LOGGING_ERROR, null, string.Format("WindowsSystemUpdates Error from {0}, {1}", requestedComp, tempErrorString));
                                break;

                            case "reliability_records_error":
                                Logging(LOGGING_ERROR, null, string.Format("WindowsSystemUpdates Error from {0}, {1}", requestedComp, tempErrorString));
                                break;

                            // The monthly totals are matched so they are not logged as unknown
                            // names, but their values are dropped.
                            case "total_updates_current_month":
                                break;

                            case "failed_updates_current_month":
                                break;

                            case "total_updates_last_month":
                                break;

                            case "failed_updates_last_month":
                                break;

                            default:
                                Logging(LOGGING_DEBUG, null, string.Format("PASystemDetails -> Item: {0} did not match class member name in the WindowsSystemUpdates class.", tempString));
                                break;
                        }
                    }
                    // Set once after all rows, so it holds the sum of whichever count rows
                    // appeared.
                    wu.total_count = totalUpdates;
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> WindowsSystemUpdates LoadRunScript returned NULL");
                }

                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Finished WindowsSystemUpdates on {0}", requestedComp));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception in WindowsSystemUpdates");
            }
        }

        //============================================================================
        //============================================================================
        void AntiVirusStatus()
        {
            // Handles two row shapes. A normal row is an array of name/value pairs, one per
            // property: casting element i to Object[] succeeds, the pair fills avs, and avs is
            // recreated at pair 0. An error row is a flat array of name, value and error text: the
            // cast fails, the catch flags it, the row is read as a whole, and i jumps to the end.
            try
            {
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Starting AntiVirusStatus on {0}", requestedComp));

                string scriptTextFileLocation = @"PASystemDetails.Script_AntiVirusStatus.txt";

                Collection<PSObject> results;
                string errorString = "";

                results = LoadRunScript(scriptTextFileLocation);

                if (results != null)
                {
                    foreach (PSObject item in results)
                    {
                        for (int i = 0; i < ((Object[])item.BaseObject).Length; i++)
                        {
                            string tempErrorString = null;
                            string pName = null;
                            string tempValue = null;
                            bool isNotErrorString = false;
                            try
                            {
                                // For a flat error row, element i is a string, so this cast
                                // throws; that exception is what selects the error path.
                                pName = ConvertPSNameToClassName(((Object[])((Object[])item.BaseObject)[i])[0].ToString());
                                if (i == 0) //New object
                                {
                                    avs = new AnitVirusStatus();
                                }
                            }
                            catch (Exception)
                            {
                                isNotErrorString = true;
                            }

                            if (!isNotErrorString)
                            {
                                tempValue = CleanUpString(((Object[])((Object[])item.BaseObject)[i])[1].ToString());
                            }
                            else
                            {
                                try
                                {
                                    pName = ConvertPSNameToClassName(((Object[])item.BaseObject)[0].ToString());
                                    tempValue = CleanUpString(((Object[])item.BaseObject)[1].ToString());
                                    tempErrorString = CleanUpString(((Object[])item.BaseObject)[2].ToString());
                                    // Setting i to the length ends the for loop after this switch,
                                    // since the whole flat row has been consumed.
                                    i = ((Object[])item.BaseObject).Length; //Error was thrown let's end this loop
                                }
                                catch (Exception)
                                {
                                }
                            }

                            switch (pName)
                            {
                                case "display_name":
                                    avs.display_name = tempValue;
                                    break;

                                // Each flag is read from one bit of the numeric state. For
                                // example, 0x041000 sets product_enabled and on_access_scanning to
                                // 1, and because bit 0x10 is clear, upto_date_definitions is also
                                // 1. The last test is inverted: a set bit gives 0.
                                case "product_state":
                                    int pState = Convert.ToInt32(tempValue);
                                    if ((pState & 0x040000) == 0x000000)
                                        avs.product_enabled = 0;
                                    else
                                        avs.product_enabled = 1;

                                    if ((pState & 0x001000) == 0)
                                        avs.on_access_scanning = 0;
                                    else
                                        avs.on_access_scanning = 1;

                                    if ((pState & 0x000010) == 0)
                                        avs.upto_date_definitions = 1;
                                    else
                                        avs.upto_date_definitions = 0;
                                    break;

                                case "version":
                                    avs.version = tempValue;
                                    break;

                                case "error":
                                    errorString += string.Format("AntiVirusStatus Error from {0}, {1} is an {2}, ", requestedComp, tempValue, tempErrorString.ToLower());
                                    break;

                                default:
                                    Logging(LOGGING_ERROR, null, string.Format("Item: {0} did not match class member name in the AntiVirusStatus class.", pName));
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> AntiVirusStatus LoadRunScript returned NULL");
                }

                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Finished AntiVirusStatus on {0}", requestedComp));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception in AntiVirusStatus");
            }
        }

        //============================================================================
        //============================================================================
        void SystemInformation()
        {
            // Expects flat rows with the name in element 0 and the value in element 1. The loop
            // body never indexes by i, so each pass reads the same pair, and the bound of Length -
            // 1 makes a two-element row run once. si is created before any row is read, so it is
            // serialized even when every row is an error. Unknown names are logged at ERROR level
            // and so reach log_entries.
            try
            {
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Starting SystemInformation on {0}", requestedComp));

                string scriptTextFileLocation = @"PASystemDetails.Script_SystemInfo.txt";

                Collection<PSObject> results;
                string tempString;

                results = LoadRunScript(scriptTextFileLocation);

                if (results != null)
                {
                    si = new SystemInfomation();
                    foreach (PSObject item in results)
                    {
                        for (int i = 0; i < ((Object[])item.BaseObject).Length - 1; i++)
                        {
                            tempString = ConvertPSNameToClassName(((Object[])item.BaseObject)[0].ToString());
                            // Trim removes surrounding white space, so text fields such as domain
                            // are stored without padding.
                            string pValue = CleanUpString(((Object[])item.BaseObject)[1].ToString().Trim());

                            switch (tempString)
                            {
                                case "current_time_zone":
                                    // Convert.ToInt16 throws for non-numeric text. That exception
                                    // ends the whole collector in the outer catch, leaving later
                                    // rows unread, and si keeps only what was set so far.
                                    si.current_time_zone = Convert.ToInt16(pValue);
                                    break;

                                case "daylight_in_effect":
                                    si.daylight_in_effect = pValue;
                                    break;

                                case "domain":
                                    si.domain = pValue;
                                    break;

                                case "manufacturer":
                                    si.manufacturer = pValue;
                                    break;

                                case "model":
                                    si.model = pValue;
                                    break;

                                case "number_of_processors":
                                    si.number_of_processors = Convert.ToUInt32(pValue);
                                    break;

                                case "system_type":
                                    si.system_type = pValue;
                                    break;

                                case "total_physical_memory":
                                    si.total_physical_memory = Convert.ToUInt64(pValue);
                                    break;

                                case "caption":
                                    si.caption = pValue;
                                    break;

                                case "o_s_architecture":
                                    si.os_architecture = pValue;
                                    break;

                                case "version":
                                    si.version = pValue;
                                    break;

                                case "last_boot_up_time":
                                    // ParseCIM returns DateTime.MinValue for anything it cannot
                                    // parse, which is stored as null. Otherwise the sortable "s"
                                    // format gives yyyy-MM-ddTHH:mm:ss, with no zone and no
                                    // milliseconds.
                                    DateTime lastBootUpTime = ParseCIM(pValue);
                                    if (lastBootUpTime != DateTime.MinValue)
                                        si.last_boot_up_time = lastBootUpTime.ToString("s");
                                    else
                                        si.last_boot_up_time = null;
                                    break;

                                case "local_date_time":
                                    DateTime localDateTime = ParseCIM(pValue);
                                    if (localDateTime != DateTime.MinValue)
                                        si.local_date_time = localDateTime.ToString("s");
                                    else
                                        si.local_date_time = null;
                                    break;

                                case "size_stored_in_paging_files":
                                    si.size_stored_in_paging_files = Convert.ToUInt64(pValue);
                                    break;

                                case "firewall_enabled":
                                    si.firewall_enabled = Convert.ToUInt16(pValue);
                                    break;

                                case "computer_system_error":
                                    Logging(LOGGING_ERROR, null, string.Format("System Information Error from {0}, {1}", requestedComp, pValue));
                                    // For a three-element row the loop would pass twice over the
                                    // same pair. This increment makes i reach 2 after the first
                                    // pass, so the error is logged once.
                                    i++;
                                    break;

                                case "operating_system_error":
                                    Logging(LOGGING_ERROR, null, string.Format("Operating Information Error from {0}, {1}", requestedComp, pValue));
                                    i++;
                                    break;

                                case "firewall_enabled_error":
                                    Logging(LOGGING_ERROR, null, string.Format("Firewall Enabled Error from {0}, {1}", requestedComp, pValue));
                                    i++;
                                    break;

                                default:
                                    Logging(LOGGING_ERROR, null, string.Format("Item: {0} did not match class member name in the SystemInformation class.", tempString));
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> SystemInformation LoadRunScript returned NULL");
                }

                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Finished SystemInformation on {0}", requestedComp));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception in SystemInformation");
            }
        }

        //============================================================================
        //============================================================================
        void CPUInformation()
        {
            // Builds one CPUInfomation per result row and adds it to cpuList, which is recreated
            // on every run. Rows have the same two shapes as in AntiVirusStatus: an array of
            // name/value pairs, or a flat error row detected when the cast of element i throws. A
            // row made only of an error still adds its CPUInfomation, with no fields set.
            try
            {
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Starting CPUInformation on {0}", requestedComp));

                string scriptTextFileLocation = @"PASystemDetails.Script_CPUInformation.txt";

                Collection<PSObject> results;

                results = LoadRunScript(scriptTextFileLocation);

                if (results != null)
                {
                    cpuList = new List<object>();
                    foreach (PSObject item in results)
                    {
                        // A new object per row keeps each processor's fields separate in cpuList.
                        ci = new CPUInfomation();
                        for (int i = 0; i < ((Object[])item.BaseObject).Length; i++)
                        {
                            string pName = null;
                            string pValue = null;
                            bool isNotErrorString = false;

                            try
                            {
                                pName = ConvertPSNameToClassName(((Object[])((Object[])item.BaseObject)[i])[0].ToString());
                            }
                            catch (Exception)
                            {
                                isNotErrorString = true;
                            }

                            if (!isNotErrorString)
                            {
                                pValue = CleanUpString(((Object[])((Object[])item.BaseObject)[i])[1].ToString());
                            }
                            else
                            {
                                try
                                {
                                    pName = ConvertPSNameToClassName(((Object[])item.BaseObject)[0].ToString());
                                    pValue = CleanUpString(((Object[])item.BaseObject)[1].ToString());
                                    // For a two-element error row, this increment plus the loop's
                                    // own gives i = 2, which ends the loop.
                                    i++; //Error was thrown let's end this loop
                                }
                                catch (Exception)
                                {
                                }
                            }

                            switch (pName)

                            {
                                case "name":
                                    ci.name = pValue;
                                    break;

                                case "number_of_cores":
                                    // Convert.ToUInt32 throws on non-numeric text. That exception
                                    // is not caught per row, so it ends the whole collector, and
                                    // cpuList keeps only the rows added before it.
                                    ci.number_of_cores = Convert.ToUInt32(pValue);
                                    break;

                                case "max_clock_speed":
                                    ci.max_clock_speed = Convert.ToUInt32(pValue);
                                    break;

                                case "processor_id":
                                    ci.processor_id = pValue;
                                    break;

                                case "device_id":
                                    ci.device_id = pValue;
                                    break;

                                case "error":
                                    Logging(LOGGING_ERROR, null, string.Format("CPUInformation Error from {0}, {1}", requestedComp, pValue));
                                    break;

                                default:
                                    Logging(LOGGING_ERROR, null, string.Format("Item: {0} did not match class member name in the CPUInformation class.", pName));
                                    break;
                            }
                        }
                        cpuList.Add(ci);
                    }
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> CPUInformation LoadRunScript returned NULL");
                }

                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Finished CPUInformation on {0}", requestedComp));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception in CPUInformation");
            }
        }

        //============================================================================
        //============================================================================
        void ScheduledTasks2()
        {
            // Each row becomes one ScheduledTasks object, created at pair 0 and added only if no
            // error was found in that row. tasksList is created with the first well-formed row. A
            // run with only error rows, or with no rows at all, leaves it null, and
            // scheduled_task_information is then left out of the JSON.
            try
            {
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Starting ScheduledTasks2 on {0}", requestedComp));

                string scriptTextFileLocation = @"PASystemDetails.Script_SchTasksInfo.txt";

                Collection<PSObject> results;

                results = LoadRunScript(scriptTextFileLocation);

                if (results != null)
                {
                    bool errorFound;

                    foreach (PSObject item in results)
                    {
                        // Reset per row, so an error in one task row does not stop the next row
                        // from being added. Once set, it keeps the rest of that row on the
                        // flat-read path.
                        errorFound = false;
                        for (int i = 0; i < ((Object[])item.BaseObject).Length; i++)
                        {
                            string pName = null;
                            string pValue = null;

                            try
                            {
                                pName = ConvertPSNameToClassName(((Object[])((Object[])item.BaseObject)[i])[0].ToString());

                                if (i == 0)
                                {
                                    st = new ScheduledTasks();
                                    if (tasksList == null)
                                    {
                                        tasksList = new List<object>();
                                    }

                                }
                            }
                            catch (Exception)
                            {
                                errorFound = true;
                            }

                            if (!errorFound)
                            {
                                pValue = CleanUpString(((Object[])((Object[])item.BaseObject)[i])[1].ToString());
                            }
                            else
                            {
                                try
                                {
                                    pName = ConvertPSNameToClassName(((Object[])item.BaseObject)[0].ToString());
                                    pValue = CleanUpString(((Object[])item.BaseObject)[1].ToString());
                                    // For a two-element error row, this increment plus the loop's
                                    // own gives i = 2, which ends the loop.
                                    i++; //Error was thrown let's end this loop
                                }
                                catch (Exception)
                                {
                                }
                            }

                            switch (pName)
                            {
                                case "name":
                                    st.task_name = pValue;
                                    break;

                                case "state":
                                    st.status = pValue;
                                    break;

                                case "last_run_time":
                                    // A value that Convert.ToDateTime cannot parse stores null. A
                                    // parsed DateTime.MinValue leaves last_run_time unchanged.
                                    try
                                    {
                                        DateTime dt = Convert.ToDateTime(pValue);
                                        if (dt != DateTime.MinValue)
                                            st.last_run_time = dt.ToString("s");
                                        break;
                                    }
                                    catch
                                    {
                                        st.last_run_time = null;
                                    }
                                    break;

                                case "last_task_result":
                                    // An empty value means no result and is stored as null. Any
                                    // other text must parse as UInt32, or the outer catch ends the
                                    // collector.
                                    if (pValue != "")
                                        st.last_result = Convert.ToUInt32(pValue);
                                    else
                                        st.last_result = null;
                                    break;

                                case "error":
                                    Logging(LOGGING_ERROR, null, string.Format("ScheduledTasks2 Error from {0}, {1}", requestedComp, pValue));
                                    break;

                                default:
                                    Logging(LOGGING_ERROR, null, string.Format("Item: {0} did not match class member name in the ScheduledTasks2 class.", pName));
                                    break;
                            }
                        }
                        if (!errorFound) tasksList.Add(st);
                    }
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> ScheduledTasks2 LoadRunScript returned NULL");
                }

                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Finished ScheduledTasks2 on {0}", requestedComp));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception in ScheduledTasks2");
            }
        }
        
        //============================================================================
        //============================================================================
        void DriveInformation2()
        {
            // Builds a DriveInfomation per row but keeps it only when the row's media_type
            // contains "hard disk". addToList resets per row, so rows without that text, including
            // error rows, are dropped. diskInformation is recreated whenever the script returns
            // results, so it is serialized even when no drive qualifies.
            try
            {
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Starting DriveInformation2 on {0}", requestedComp));

                string scriptTextFileLocation = @"PASystemDetails.Script_HardDiskInfo.txt";

                Collection<PSObject> results;

                results = LoadRunScript(scriptTextFileLocation);

                if (results != null)
                {
                    diskInformation = new List<object>();
                    bool addToList;

                    foreach (PSObject item in results)
                    {
                        addToList = false;

                        for (int i = 0; i < ((Object[])item.BaseObject).Length; i++)
                        {
                            string pName = null;
                            string pValue = null;
                            bool isNotErrorString = false;

                            try
                            {
                                pName = ConvertPSNameToClassName(((Object[])((Object[])item.BaseObject)[i])[0].ToString());
                                if (i == 0)
                                {
                                    di = new DriveInfomation();
                                }
                            }
                            catch (Exception)
                            {

                                isNotErrorString = true;
                            }

                            if (!isNotErrorString)
                            {
                                pValue = CleanUpString(((Object[])((Object[])item.BaseObject)[i])[1].ToString());
                            }
                            else
                            {
                                try
                                {
                                    pName = ConvertPSNameToClassName(((Object[])item.BaseObject)[0].ToString());
                                    pValue = CleanUpString(((Object[])item.BaseObject)[1].ToString());
                                    // For a two-element error row, this increment plus the loop's
                                    // own gives i = 2, which ends the loop.
                                    i++; //Error was thrown let's end this loop                                   
                                }
                                catch (Exception)
                                {
                                }
                            }

                            switch (pName)
                            {
                                case "index":
                                    di.index = pValue;
                                    break;

                                case "media_type":
                                    // IndexOf with a string argument uses a culture-sensitive,
                                    // case-sensitive comparison, so a value differing only in
                                    // letter case does not match.
                                    if (pValue.IndexOf("hard disk") == -1) break;  //Only want hard drives not CD-ROMs
                                    addToList = true;
                                    break;

                                case "status":
                                    di.status = pValue;
                                    break;

                                case "error":
                                    Logging(LOGGING_ERROR, null, string.Format("DriveInformation2 Error from {0}, {1}", requestedComp, pValue));
                                    break;

                                default:
                                    Logging(LOGGING_ERROR, null, string.Format("Item: {0} did not match class member name in the DriveInformation2 class.", pName));
                                    break;
                            }
                        }
                        if (addToList) diskInformation.Add(di);
                    }
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> DriveInformation2 LoadRunScript returned NULL");
                }

                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> Finished DriveInformation2 on {0}", requestedComp));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception in DriveInformation2");
            }
        }

        //Converts the PowerShell CamelCase names into the lower case names with _ between words used by the classes. Plus it makes messages nicer as well.
        //============================================================================
        string ConvertPSNameToClassName(string text)
        {
            // Inserts '_' before every upper-case letter except the first character and any letter
            // that follows a space, then lower-cases everything. For example, ProductState becomes
            // product_state. OSArchitecture becomes O_S_Architecture and then o_s_architecture,
            // which is why the SystemInformation case uses that spelling. Null or empty input
            // gives an empty string, which matches no named case and falls to default.
            StringBuilder newText = null;
            try
            {
                if (String.IsNullOrEmpty(text)) return "";

                // A capacity of twice the length covers the worst case of an underscore before
                // every character.
                newText = new StringBuilder(text.Length * 2);
                newText.Append(text[0]);

                for (int i = 1; i < text.Length; i++)
                {
                    if (char.IsUpper(text[i]))
                        if (text[i - 1] != ' ')
                            newText.Append('_');

                    newText.Append(text[i]);
                }
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception ConvertPSNameToClassName");
            }
            return newText.ToString().ToLower();
        }
        #endregion
        //============================================================================
        //============================================================================
        void BuildReturnString()
        {
            // Assembles the JSON wrapper by hand and lets Newtonsoft serialize only the section
            // values. compID is always written first, which lets every later section start with
            // its own comma. A section is written only when its field is non-null, so a collector
            // that failed before creating its object or list is simply absent. errorLog can sit
            // inside quotes because Logging already passed its text through CleanUpString.
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Starting BuildReturnString");

                string beginningString = "{\"properties\": {";
                string windowsUpdateStr = ",\"windows_updates\": ";
                string antiVirusString = ",\"antivirus_status\": ";
                string systemInfoString = ",\"system_information\": ";
                string cpuInfoString = ",\"cpu_information\": ";
                string driveInfoString = ",\"drive_information\": ";
                string schTaskInfoString = ",\"scheduled_task_information\": ";
                string endingString = "}}";

                returnJSONString = "";

                returnJSONString += beginningString;
                returnJSONString += string.Format("\"compID\": \"{0}\"", compID);

                if (wu != null)
                {
                    returnJSONString += windowsUpdateStr;
                    returnJSONString += ConverterObjectToJson(wu);
                }

                if (avs != null)
                {
                    returnJSONString += antiVirusString;
                    returnJSONString += ConverterObjectToJson(avs);
                }

                if (si != null)
                {
                    returnJSONString += systemInfoString;
                    returnJSONString += ConverterObjectToJson(si);
                }

                if (cpuList != null)
                {
                    returnJSONString += cpuInfoString;
                    returnJSONString += ConverterObjectToJson(cpuList);
                }

                if (diskInformation != null)
                {
                    returnJSONString += driveInfoString;
                    returnJSONString += ConverterObjectToJson(diskInformation);
                }

                if (tasksList != null)
                {
                    returnJSONString += schTaskInfoString;
                    returnJSONString += ConverterObjectToJson(tasksList);
                }

                // Only ERROR lines logged up to this point are included; lines logged later, such
                // as a failed send, do not reach the JSON.
                if (errorLog != null && errorLog != "")
                {
                    returnJSONString += string.Format(",\"log_entries\": \"{0}\"", errorLog);
                }

                // Closes the properties object and then the outer object, giving {"properties":
                // {"compID": "...", ...}}.
                returnJSONString += endingString;

                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finishing BuildReturnString");
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception BuildReturnString");
            }
        }

        //============================================================================
        //============================================================================
        private string ConverterObjectToJson(object obj)
        {
            // Formatting.None produces compact single-line JSON with no indentation.
            return JsonConvert.SerializeObject(obj, Formatting.None);
        }

        //============================================================================
        //============================================================================
        // This timer closes the application when the run time is over
        void StartTimer()
        {
            // Arms a System.Timers.Timer whose Elapsed handler runs on a thread-pool thread, while
            // the main thread may still be inside a script. killTime is first converted to a whole
            // number of milliseconds. A failure here is only logged, and the run then continues
            // with no time limit.
            try
            {
                uint tempTime = Convert.ToUInt32(killTime);
                timer = new Timer(tempTime);
                timer.Elapsed += new System.Timers.ElapsedEventHandler(DropDead_Elapsed);
                timer.Start();
                Logging(LOGGING_NORMAL, null, string.Format("PASystemDetails -> StartTimer RunTime={0}", tempTime));
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception StartTimer");
            }
        }

        //============================================================================
        //============================================================================
        private void DropDead_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Closing the timer first stops it from firing again. The process then exits with
                // the good exit code, and whatever the collectors or the send had not finished is
                // lost; no JSON is sent from here.
                timer.Close();
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> DropDead_Elapsed closing application");

                CloseApp();

            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "PASystemDetails -> Exception DropDead_Elapsed");
            }
        }

        //============================================================================
        //============================================================================
        private void CloseApp()
        {
            // Environment.Exit ends the process from whichever thread calls it and does not return
            // to the caller.
            Logging(LOGGING_NORMAL, null, "PASystemDetails -> Close PASystemDetails");
            System.Environment.Exit(EXIT_CODE_GOOD);
        }

        //============================================================================
        //============================================================================
        // This method parses the WMI CIM date string into a DateTime
        DateTime ParseCIM(string date)
        {
            // Reads a WMI datetime of the form yyyymmddhhmmss.ffffff+zzz. The text is cut three
            // characters past the dot, which with 14 digits before the dot gives 18 characters.
            // Date and time come from fixed positions 0 to 13, and milliseconds from the first
            // three fraction digits at 15 to 17. The trailing offset is ignored, so the result is
            // the time as written, with no zone applied. Any other length, a missing dot, or
            // values the DateTime constructor rejects yield DateTime.MinValue.
            DateTime returnDateTime = DateTime.MinValue;
            try
            {
                Logging(LOGGING_NORMAL, null, "PASystemDetails -> Starting ParseCIM");
                if (date != null && date.IndexOf('.') != -1)
                {
                    // If fewer than three characters follow the dot, Substring throws and the
                    // catch returns DateTime.MinValue.
                    string newDate = date.Substring(0, date.IndexOf('.') + 4);

                    if (newDate.Length == 18) //MAKE sure that the new date is correct
                    {
                        int year = Convert.ToInt32(newDate.Substring(0, 4));   //yyyymmddhhmmss.ssssss+ooo
                        int month = Convert.ToInt32(newDate.Substring(4, 2));
                        int day = Convert.ToInt32(newDate.Substring(6, 2));
                        int hour = Convert.ToInt32(newDate.Substring(8, 2));
                        int minute = Convert.ToInt32(newDate.Substring(10, 2));
                        int second = Convert.ToInt32(newDate.Substring(12, 2));
                        int millisecond = Convert.ToInt32(newDate.Substring(15, 3));
                        returnDateTime = new DateTime(year, month, day, hour, minute, second, millisecond);
                    }
                    else
                    {
                        Logging(LOGGING_DEBUG, null, "PASystemDetails -> ParseCIM newDate length is not 18");
                    }
                    Logging(LOGGING_NORMAL, null, "PASystemDetails -> Finished ParseCIM");
                }
                else
                {
                    Logging(LOGGING_DEBUG, null, "PASystemDetails -> ParseCIM - WMI date not formated correctly");
                }
                return returnDateTime;
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception ParseCIM");
            }
            return returnDateTime;
        }

        #region logging

        //============================================================================
        //============================================================================
        void Logging(string level, Exception ex, string message)
        {
            // Builds one line of the form "MM-dd-yyyy, HH:mm:ss.fff, TID:nnnnn, PID:nnnnn, text"
            // and hands it to RecordLogLine. The message is passed through CleanUpString so the
            // line can sit inside a JSON string. Every exception here is swallowed, so logging
            // never makes a caller fail.
            try
            {
                string errorString = "";

                // The quoted literals keep '-' and ',' fixed, whatever date separator the current
                // culture uses.
                string dTimeStr = String.Format("{0:MM'-'dd'-'yyyy',' HH:mm:ss.fff}", DateTime.Now);
                StringBuilder text = new StringBuilder();

                String tempMessage = CleanUpString(message);

                switch (level)
                {
                    case LOGGING_NORMAL:
                        text.AppendFormat("{0}", tempMessage);
                        break;
                    case LOGGING_DEBUG:
                        text.AppendFormat("{0} Msg={1}", level, tempMessage);
                        break;
                    case LOGGING_ERROR:
                        if (ex != null)
                        {
                            // Exception text is cleaned too, since stack traces contain line
                            // breaks and backslashes in file paths.
                            text.AppendFormat("{0} ExMsg={1}, Source={2}, Stack={3}, Msg={4}", level, CleanUpString(ex.Message), CleanUpString(ex.Source), CleanUpString(ex.StackTrace), tempMessage);
                            break;
                        }
                        else
                            text.AppendFormat("{0} Msg={1}", level, tempMessage);
                        break;

                    default:
                        text.AppendFormat("{0}", tempMessage);
                        break;
                }
                // Thread and process ids are zero-padded to five digits, so 42 prints as 00042.
                System.Diagnostics.Process proc_id = System.Diagnostics.Process.GetCurrentProcess();

                int threadID = Thread.CurrentThread.ManagedThreadId;
                errorString += string.Format("{0}, TID:{1}, PID:{2}, {3}", dTimeStr, threadID.ToString("00000"), proc_id.Id.ToString("00000"), text);

                RecordLogLine(level, errorString);
            }
            catch (Exception)
            {
            }
        }

        //============================================================================
        //============================================================================
        void RecordLogLine(string level, string tempErrorString)
        {
            // The verbatim string appends the two-character escapes backslash-r and backslash-n,
            // not real line breaks, so errorLog remains valid inside one JSON string. The file is
            // opened, written, flushed and closed for every line, so each line is on disk before a
            // later Environment.Exit.
            if (level == LOGGING_ERROR)
            {
                errorLog += tempErrorString + @"\r\n";
            }
            if (logging)
            {
                var writer = FindLogFile();
                writer.WriteLine(tempErrorString);
                writer.Flush();
                writer.Close();
                writer.Dispose();
            }
        }
        //============================================================================
        //============================================================================
        StreamWriter FindLogFile()
        {
            // Creates the file when it is absent and appends to it when it exists; the caller owns
            // the returned writer and must dispose it. A bad path throws here, out through
            // RecordLogLine, and is swallowed by Logging.
            StreamWriter writer;
            if (!File.Exists(logLocation))
            {
                writer = new StreamWriter(logLocation);
            }
            else
            {
                writer = File.AppendText(logLocation);
            }
            return writer;
        }

        #endregion
        //============================================================================
        //============================================================================
        string CleanUpString(string text)
        {
            // Turns double quotes into single quotes, doubles backslashes, then replaces CR LF, CR
            // and LF with their two-character escapes, so the result fits inside a JSON string.
            // Backslashes must be doubled before the line breaks are escaped, or the backslashes
            // just inserted would be doubled as well. For example, C:\x followed by a line feed
            // becomes C:\\x\n, with a literal backslash and n. Null or empty input gives an empty
            // string.
            try
            {
                if (String.IsNullOrEmpty(text)) return "";

                if (-1 != text.IndexOf("\""))
                {
                    StringBuilder newText = new StringBuilder(text);
                    newText = newText.Replace("\"", "'");
                    text = newText.ToString();
                }

                text = text.Replace("\\", @"\\");
                text = text.Replace("\r\n", @"\r\n").Replace("\r", @"\r").Replace("\n", @"\n");
            }
            catch (Exception ex)
            {
                Logging(LOGGING_ERROR, ex, "Exception CleanUpString");
            }
            return text;
        }
    }
}
