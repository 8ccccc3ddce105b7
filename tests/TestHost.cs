using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One request that a TestListener received.</summary>
    public class Received
    {
        /// <summary>
        /// The RID query parameter, which WaitFor matches on.
        /// </summary>
        public string Rid;
        public string Body;
        public byte[] Bytes;
        /// <summary>
        /// Taken from the APP_SESSIONID header; null when the request has none.
        /// </summary>
        public string SessionID;
    }

    /// <summary>An HttpListener on 127.0.0.1 and a free port that records requests and answers through Reply.</summary>
    public sealed class TestListener : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        public readonly List<Received> Requests = new List<Received>();
        /// <summary>
        /// Called on the listener thread for each request after it is recorded; a test can replace
        /// it to send other answers.
        /// </summary>
        public Func<Received, string> Reply = r => "RC:0\n";
        /// <summary>
        /// Initialized before the constructor body runs, so the prefix below already has the port.
        /// </summary>
        public readonly int Port = Paths.FreePort();

        public TestListener()
        {
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
            m_listener.Start();
            // A background thread, so a listener left running does not keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, and that ends this thread.
                try { ctx = m_listener.GetContext(); } catch (Exception) { return; }
                MemoryStream body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                Received r = new Received { Rid = ctx.Request.QueryString["RID"], Bytes = body.ToArray(), SessionID = ctx.Request.Headers["APP_SESSIONID"] };
                // A zero second byte is taken as UTF-16 little-endian, e.g. "{" sent as 7B 00.
                // Anything else, including an empty or one-byte body, is read as UTF-8.
                r.Body = (r.Bytes.Length > 1 && 0 == r.Bytes[1] ? Encoding.Unicode : Encoding.UTF8).GetString(r.Bytes);
                // Locked because WaitFor reads the list from the test thread.
                lock (Requests)
                    Requests.Add(r);
                // Reply runs outside the lock, so a slow reply does not block WaitFor.
                byte[] data = Encoding.UTF8.GetBytes(Reply(r));
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>Waits for a request with the RID and returns it, or null after the timeout.</summary>
        public Received WaitFor(string rid, int seconds = 30)
        {
            // The deadline is checked before each pass, so a timeout of 0 seconds returns null
            // without looking; otherwise the list is checked about every 100 ms.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (Requests)
                {
                    // Find returns the earliest recorded request with that RID, so a later repeat
                    // is never returned.
                    Received r = Requests.Find(x => x.Rid == rid);
                    if (null != r)
                        return r;
                }
            }
            return null;
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }

    /// <summary>A program run as a process; its output lines are collected as they come.</summary>
    public sealed class RunningProcess : IDisposable
    {
        public readonly Process Process;
        private readonly StringBuilder m_output = new StringBuilder();

        /// <summary>
        /// The variables are added to the copy of this process's environment that ProcessStartInfo
        /// starts with, overriding any of the same name.
        /// </summary>
        public RunningProcess(string file, string args, Dictionary<string, string> env = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (null != env)
                foreach (KeyValuePair<string, string> e in env)
                    psi.EnvironmentVariables[e.Key] = e.Value;
            Process = Process.Start(psi);
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // the reads, so no line is missed. Both streams land in one buffer in arrival order,
            // and the null at end of stream adds an empty line.
            Process.OutputDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (m_output) return m_output.ToString(); }
        }

        /// <summary>Waits until the output holds the text, failing after the timeout.</summary>
        public void WaitForOutput(string text, int seconds = 60)
        {
            // Returns at once if the text is already present; the failure message carries all
            // output seen so far.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !Output.Contains(text); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, string.Format("No [{0}] in output:\n{1}", text, Output));
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited, and that is ignored; the wait then
            // gives it up to ten seconds to finish.
            try { Process.Kill(); } catch (Exception) { }
            Process.WaitForExit(10000);
        }
    }

    public static class Paths
    {
        /// <summary>The repository root, found from the test assembly's folder.</summary>
        public static readonly string Root = FindRoot();
        /// <summary>The configuration the tests were built in, e.g. Debug.</summary>
        public static readonly string Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        /// <summary>
        /// Walks up from the test binaries until a folder holds PA.sln; if none does, Parent
        /// becomes null past the filesystem root and the loop throws.
        /// </summary>
        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PA.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string Output(string project, string framework, string file)
        {
            // Assumes every project builds into bin/<Config>/<framework>, in the same
            // configuration as the tests.
            return Path.Combine(Root, project, "bin", Config, framework, file);
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new folder;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "pa-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes one class of the WMI stand-in's data: $WMI_STANDIN/computer/className.json.</summary>
        public static void WriteWmi(string standIn, string computer, string className, string json)
        {
            Directory.CreateDirectory(Path.Combine(standIn, computer));
            // Overwrites any earlier file for the same class.
            File.WriteAllText(Path.Combine(standIn, computer, className + ".json"), json);
        }

        /// <summary>
        /// Single quotes become double quotes when the file is written. The user and password are
        /// the ones VMWareHostTests logs in with, and the other values are what those tests expect
        /// back.
        /// </summary>
        public const string HostJson = "{'user':'root','password':'secret','productName':'VMware ESXi','version':'7.0.3','bootTime':'2026-12-01T06:00:00Z'," +
            "'cpuModel':'Xeon Gold','cpuPackages':2,'cpuCores':40,'cpuMhz':2100,'memoryBytes':274877906944,'vendor':'Dell Inc.','model':'R740'," +
            "'cpuMhzUsed':21000,'memoryMBUsed':65536,'vms':[{'powerState':'poweredOn'},{'powerState':'poweredOff'},{'powerState':'poweredOn'}]}";

        /// <summary>Starts the ESX host stand-in on the port, serving HostJson; its cert.pem is left in dir.</summary>
        public static RunningProcess StartEsxHost(int port, string dir = null)
        {
            string json = Path.Combine(dir ?? TempDir(), "host.json");
            File.WriteAllText(json, HostJson.Replace('\'', '"'));
            RunningProcess esx = new RunningProcess("mono", string.Format("\"{0}\" {1} \"{2}\"", Output("stubs/EsxHost", "net48", "EsxHost.exe"), port, json));
            esx.WaitForOutput("ESX host stand-in on");
            return esx;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; it is released before returning,
            // so it is only known to be free at that moment.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
