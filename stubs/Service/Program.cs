// Stand-in for the monitoring service, which can't be had here: its SIMPLEREQUEST endpoint on
// 127.0.0.1 and the helper's parent, which starts PAHelper and hands it the commands typed on input.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Service
{
    class Program
    {
        const uint SlotSize = 4096;
        static string m_dataDir;
        static MemoryMappedViewAccessor m_slot;
        static EventWaitHandle m_jobReady;
        static EventWaitHandle m_helperComplete;

        // Service.exe <port> <dataDir>
        static void Main(string[] args)
        {
            ushort port = Convert.ToUInt16(args[0]);
            m_dataDir = args[1];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
            Console.WriteLine("Service listening on 127.0.0.1:{0}", port);

            StartHelper(port);
            string line;
            while (null != (line = Console.ReadLine()))
            {
                if (0 == line.Trim().Length)
                    continue;
                uint result = Send(line);
                if (!line.StartsWith("RETCODE|"))
                {
                    // the helper answered with a key; its return value is 0xFFFFFFFF while running
                    string retCodeCmd = "RETCODE|" + result;
                    while (0xFFFFFFFF == (result = Send(retCodeCmd)))
                        Thread.Sleep(200);
                }
                Console.WriteLine("{0} -> 0x{1:X8}", line, result);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Answers RID n with RC:0 and the content of dataDir/RID{n}-{DEXID}.xml when the body names
        /// a DEXID and that file exists.
        /// </summary>
        static void Answer(HttpListenerContext ctx)
        {
            MemoryStream body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            byte[] bytes = body.ToArray();
            // Request sends UTF-16LE unless bForceUTF8; the markup starts with an ASCII character
            string text = (bytes.Length > 1 && 0 == bytes[1] ? Encoding.Unicode : Encoding.UTF8).GetString(bytes);
            string rid = ctx.Request.QueryString["RID"];
            Console.WriteLine("RID {0}: {1}", rid, text);

            string reply = "RC:0\n";
            Match dexID = Regex.Match(text, "<DEXID>(.*?)</DEXID>");
            string file = Path.Combine(m_dataDir, string.Format("RID{0}-{1}.xml", rid, dexID.Groups[1].Value));
            if (dexID.Success && File.Exists(file))
                reply += File.ReadAllText(file);

            byte[] data = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Runs PAHelper.exe on a thread of this process: Mono's named maps and events are local
        /// to a process.
        /// </summary>
        static void StartHelper(ushort port)
        {
            string id = Guid.NewGuid().ToString("N");
            string[] helperArgs = { "http://127.0.0.1", port.ToString(), SlotSize.ToString(), "PASlot" + id, "PAJobReady" + id,
                "PAHelperComplete" + id, "PAShuttingDown" + id, Process.GetCurrentProcess().Id.ToString(), Path.Combine(m_dataDir, "PAHelper.log") };

            m_slot = MemoryMappedFile.CreateOrOpen(helperArgs[3], SlotSize).CreateViewAccessor(0, SlotSize);
            m_jobReady = new EventWaitHandle(false, EventResetMode.AutoReset, helperArgs[4]);
            // signalled while the slot is free
            m_helperComplete = new EventWaitHandle(true, EventResetMode.AutoReset, helperArgs[5]);

            string helperExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PAHelper.exe");
            new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(helperExe, helperArgs)) { IsBackground = true }.Start();
        }

        /// <summary>Writes the command into the slot, UTF-16 and zero-padded, and returns the helper's 4-byte answer.</summary>
        static uint Send(string cmd)
        {
            byte[] buf = new byte[SlotSize];
            Encoding.Unicode.GetBytes(cmd, 0, Math.Min(cmd.Length, (int)SlotSize / 2 - 1), buf, 0);

            m_helperComplete.WaitOne();
            m_slot.WriteArray(0, buf, 0, buf.Length);
            m_jobReady.Set();
            m_helperComplete.WaitOne();
            uint answer = m_slot.ReadUInt32(0);
            m_helperComplete.Set();
            return answer;
        }
    }
}
