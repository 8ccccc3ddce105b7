using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class SystemDetailsTests : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, so it is already listening on its free port before Run
        /// starts the program.
        /// </summary>
        private readonly TestListener m_server = new TestListener();
        private readonly string m_standIn = Paths.TempDir();
        private readonly string m_log;

        public SystemDetailsTests()
        {
            // The program is given this path through -LOG; the missing-host test reads it back
            // after the run.
            m_log = Path.Combine(m_standIn, "psd.log");
            // Each key names a class file for TESTPC. The values use single quotes to fit in C#
            // literals and become JSON through the replace below, so no value here may contain an
            // apostrophe. In the task entries the C# text '\\\\' is two backslash characters,
            // which JSON reads as one.
            Dictionary<string, string> classes = new Dictionary<string, string> {
                { "Win32_ComputerSystem", "[{'CurrentTimeZone':60,'DaylightInEffect':false,'Domain':'corp','Manufacturer':'Dell Inc.','Model':'OptiPlex','NumberOfProcessors':2,'SystemType':'x64-based PC','TotalPhysicalMemory':17179869184}]" },
                { "Win32_OperatingSystem", "[{'Caption':'Windows 11 Pro','OSArchitecture':'64-bit','Version':'10.0.22631','LastBootUpTime':'2026-12-01T08:30:15.250','LocalDateTime':'2026-12-14T10:00:00','SizeStoredInPagingFiles':2490368}]" },
                { "MSFT_NetFirewallProfile", "[{'Name':'Domain','Enabled':0},{'Name':'Public','Enabled':1}]" },
                { "Win32_Processor", "[{'Name':'Xeon','NumberOfCores':20,'MaxClockSpeed':2100,'ProcessorId':'BFEB','DeviceID':'CPU0'},{'Name':'Xeon','NumberOfCores':20,'MaxClockSpeed':2100,'ProcessorId':'BFEB','DeviceID':'CPU1'}]" },
                { "Win32_DiskDrive", "[{'Index':0,'MediaType':'Fixed hard disk media','Status':'OK'},{'Index':1,'MediaType':'Removable Media','Status':'OK'}]" },
                { "Win32_ReliabilityRecords", "[{'SourceName':'Microsoft-Windows-WindowsUpdateClient','EventIdentifier':20,'TimeGenerated':'2026-12-02T10:00:00'}]" },
                { "AntiVirusProduct", "[{'displayName':'Defender','productState':397584}]" },
                { "MSFT_ScheduledTask", "[{'TaskName':'Backup','TaskPath':'\\\\','State':'Ready'},{'TaskName':'NeverRun','TaskPath':'\\\\','State':'Disabled'}]" },
                { "MSFT_TaskDynamicInfo", "[{'TaskName':'Backup','TaskPath':'\\\\','LastRunTime':'2026-12-13T23:00:00','LastTaskResult':0},{'TaskName':'NeverRun','TaskPath':'\\\\','LastRunTime':null,'LastTaskResult':267011}]" } };
            // NOSUCHPC gets no folder, and the second test relies on that to make every query
            // fail.
            foreach (KeyValuePair<string, string> c in classes)
                Paths.WriteWmi(m_standIn, "TESTPC", c.Key, c.Value.Replace('\'', '"'));
        }

        public void Dispose()
        {
            // Only the listener is closed; the program has already exited by the time a test ends.
            m_server.Dispose();
        }

        /// <summary>Runs the program as the README starts it and returns the JSON it posted, or null.</summary>
        private JObject Run(string args)
        {
            // The dll path is quoted so a path with spaces stays one argument; CID=7 is what the
            // tests later expect back as compID.
            using (RunningProcess p = new RunningProcess("dotnet", string.Format("\"{0}\" -PORT={1} -CID=7 -LOG=\"{2}\" {3}",
                Paths.Output("PASystemDetails/src", "net10.0", "PASystemDetails.dll"), m_server.Port, m_log, args),
                new Dictionary<string, string> { { "PSModulePath", Path.Combine(Paths.Root, "stubs", "Wmi") }, { "WMI_STANDIN", m_standIn } }))
            {
                // Allows two minutes for the whole run; on a timeout the assertion message is
                // everything the program printed.
                Assert.True(p.Process.WaitForExit(120000), p.Output);
            }
            // The program has exited by now, so one second of polling for the request with RID 38
            // is enough; if none came, Run returns null and the caller's indexer throws.
            Received posted = m_server.WaitFor("38", 1);
            // DateParseHandling.None keeps date strings as text, so the tests compare the exact
            // strings the program sent rather than converted DateTime values.
            return null == posted ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(posted.Body, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
        }

        [Fact]
        public void TheComputersDetailsArePosted()
        {
            JObject p = (JObject)Run("-HOST=http://127.0.0.1 -COMPUTER=TESTPC")["properties"];

            Assert.Equal("7", (string)p["compID"]);
            // Compared as compact JSON text, so key order and value types matter: the flags must
            // be numbers and version an empty string.
            Assert.Equal("{\"display_name\":\"Defender\",\"product_enabled\":1,\"on_access_scanning\":1,\"upto_date_definitions\":0,\"version\":\"\"}",
                p["antivirus_status"].ToString(Newtonsoft.Json.Formatting.None));
            JToken si = p["system_information"];
            Assert.Equal(new object[] { 60, "64-bit", "2026-12-01T08:30:15", 17179869184L, 1 }, new object[] { (int)si["current_time_zone"],
                (string)si["os_architecture"], (string)si["last_boot_up_time"], (long)si["total_physical_memory"], (int)si["firewall_enabled"] });
            // Expects a zero count together with the update error asserted at the end.
            Assert.Equal(0, (int)p["windows_updates"]["total_count"]);
            Assert.Equal(new[] { "CPU0", "CPU1" }, p["cpu_information"].Select(c => (string)c["device_id"]));
            // Only the fixed disk with index 0 is expected; the removable one is left out, and
            // index is sent as a string.
            Assert.Equal("[{\"index\":\"0\",\"status\":\"OK\"}]", p["drive_information"].ToString(Newtonsoft.Json.Formatting.None));
            // Each task joins its state from MSFT_ScheduledTask with its last run time and result
            // from MSFT_TaskDynamicInfo, matched by name; the null run time of NeverRun is
            // expected to stay null.
            Assert.Equal("[{\"task_name\":\"Backup\",\"status\":\"Ready\",\"last_run_time\":\"2026-12-13T23:00:00\",\"last_result\":0}," +
                "{\"task_name\":\"NeverRun\",\"status\":\"Disabled\",\"last_run_time\":null,\"last_result\":267011}]", p["scheduled_task_information"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Contains("WindowsSystemUpdates Error from TESTPC", (string)p["log_entries"]);
        }

        [Fact]
        public void AComputerWithoutDataGivesErrorsInTheLog()
        {
            JObject p = (JObject)Run("-HOST=http://127.0.0.1 -COMPUTER=NOSUCHPC")["properties"];

            string log = (string)p["log_entries"];
            // Each message is matched as a substring of the whole log text, so their order is not
            // checked.
            foreach (string error in new[] { "System Information Error from NOSUCHPC", "Operating Information Error", "Firewall Enabled Error", "CPUInformation Error",
                "DriveInformation2 Error", "ScheduledTasks2 Error", "WindowsSystemUpdates Error" })
                Assert.Contains(error, log);
            // The key must still be present: First is null for an empty array, while an absent key
            // would throw here.
            Assert.Null(p["drive_information"].First);
        }

        [Fact]
        public void AMissingHostIsLoggedAndTheDetailsGoToTheDefaultHost()
        {
            Assert.Equal("7", (string)Run("-COMPUTER=TESTPC")["properties"]["compID"]);
            // Read from the file named by -LOG after the run.
            Assert.Contains("Missing host", File.ReadAllText(m_log));
        }
    }
}
