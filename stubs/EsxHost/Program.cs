// Stand-in for an ESX host, which can't be had here: HTTPS on 127.0.0.1 answering the vSphere SOAP
// operations RetrieveServiceContent, Login, CreateContainerView and RetrieveProperties from the host
// that host.json describes. Its certificate is self-signed for localhost, made with openssl at start
// and left as cert.pem beside host.json for the client to trust.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsxHost
{
    class Program
    {
        static JObject m_host;
        static X509Certificate2 m_cert;
        static readonly HashSet<string> m_sessions = new HashSet<string>();
        static int m_views;

        // EsxHost.exe <port> <host.json>
        static void Main(string[] args)
        {
            m_host = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(args[1]), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            m_cert = MakeCertificate(Path.GetDirectoryName(Path.GetFullPath(args[1])));
            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[0]));
            listener.Start();
            Console.WriteLine("ESX host stand-in on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static X509Certificate2 MakeCertificate(string dir)
        {
            Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout key.pem -out cert.pem", dir);
            Run("pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey key.pem -in cert.pem -out host.pfx -passout pass:esx", dir);
            X509Certificate2 cert = new X509Certificate2(Path.Combine(dir, "host.pfx"), "esx");
            File.Delete(Path.Combine(dir, "key.pem"));
            File.Delete(Path.Combine(dir, "host.pfx"));
            return cert;
        }

        static void Run(string opensslArgs, string dir)
        {
            ProcessStartInfo psi = new ProcessStartInfo("openssl", opensslArgs) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(m_cert, false, SslProtocols.Tls12, false);
                    string head = "";
                    while (!head.EndsWith("\r\n\r\n"))
                    {
                        int b = ssl.ReadByte();
                        if (-1 == b)
                            return;
                        head += (char)b;
                    }
                    byte[] body = new byte[Convert.ToInt32(Header(head, "Content-Length") ?? "0")];
                    for (int read = 0; read < body.Length;)
                        read += ssl.Read(body, read, body.Length - read);

                    string cookie = null;
                    Match m = Regex.Match(Header(head, "Cookie") ?? "", "vmware_soap_session=\"?([^\";]+)");
                    if (m.Success)
                        cookie = m.Groups[1].Value;
                    string setCookie = "";
                    int status = 200;
                    string reply;
                    try
                    {
                        reply = Answer(Encoding.UTF8.GetString(body), cookie, ref setCookie);
                    }
                    catch (FaultException e)
                    {
                        status = 500;
                        // The detail holds only an empty fault element, where a real host's faults
                        // carry fields such as the NotAuthenticated object and privilegeId.
                        reply = string.Format("<soapenv:Fault><faultcode>ServerFaultCode</faultcode><faultstring>{0}</faultstring><detail><{1}Fault xmlns=\"urn:vim25\" xsi:type=\"{1}\"/></detail></soapenv:Fault>",
                            e.Message, e.FaultType);
                    }
                    byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                        "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>" + reply + "</soapenv:Body></soapenv:Envelope>");
                    // Each connection serves one request and is then closed, where a real host
                    // keeps HTTP/1.1 connections open.
                    string responseHead = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {2}\r\n{3}Connection: close\r\n\r\n",
                        status, 200 == status ? "OK" : "Internal Server Error", data.Length, setCookie);
                    byte[] headBytes = Encoding.ASCII.GetBytes(responseHead);
                    ssl.Write(headBytes, 0, headBytes.Length);
                    ssl.Write(data, 0, data.Length);
                    ssl.Flush();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection failed: {0}", e.Message);
            }
        }

        static string Header(string head, string name)
        {
            Match m = Regex.Match(head, "^" + name + ":\\s*(.*?)\r$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        class FaultException : Exception
        {
            public string FaultType;
            public FaultException(string faultType, string message) : base(message) { FaultType = faultType; }
        }

        static string Answer(string request, string cookie, ref string setCookie)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("v", "urn:vim25");
            XmlElement op = doc.SelectSingleNode("//*[local-name()='Body']/*") as XmlElement;
            Console.WriteLine("{0}", op.LocalName);

            // The service content has only these members, and about has only name and version. A
            // real host returns many more, such as about's fullName and apiVersion and managers
            // like searchIndex.
            if ("RetrieveServiceContent" == op.LocalName)
                return string.Format("<RetrieveServiceContentResponse xmlns=\"urn:vim25\"><returnval><rootFolder type=\"Folder\">ha-folder-root</rootFolder>" +
                    "<propertyCollector type=\"PropertyCollector\">ha-property-collector</propertyCollector><viewManager type=\"ViewManager\">ViewManager</viewManager>" +
                    "<about><name>{0}</name><version>{1}</version></about><sessionManager type=\"SessionManager\">ha-sessionmgr</sessionManager></returnval></RetrieveServiceContentResponse>",
                    Esc(m_host["productName"]), Esc(m_host["version"]));

            if ("Login" == op.LocalName)
            {
                // Only the fixed user and password from host.json are accepted, and the answer
                // holds just userName. A real host returns a full UserSession with its key and
                // login time.
                if ((string)m_host["user"] != op.SelectSingleNode("v:userName", ns).InnerText || (string)m_host["password"] != op.SelectSingleNode("v:password", ns).InnerText)
                    throw new FaultException("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
                string session = Guid.NewGuid().ToString();
                lock (m_sessions)
                    m_sessions.Add(session);
                setCookie = string.Format("Set-Cookie: vmware_soap_session=\"{0}\"; Path=/;\r\n", session);
                return string.Format("<LoginResponse xmlns=\"urn:vim25\"><returnval><userName>{0}</userName></returnval></LoginResponse>", Esc(m_host["user"]));
            }

            lock (m_sessions)
            {
                if (null == cookie || !m_sessions.Contains(cookie))
                    throw new FaultException("NotAuthenticated", "The session is not authenticated.");
            }

            // Container, type and recursive are ignored; every call just gets a new id.
            if ("CreateContainerView" == op.LocalName)
                return string.Format("<CreateContainerViewResponse xmlns=\"urn:vim25\"><returnval type=\"ContainerView\">session[{0}]view-{1}</returnval></CreateContainerViewResponse>",
                    cookie, Interlocked.Increment(ref m_views));

            if ("RetrieveProperties" == op.LocalName)
            {
                // The objectSet and its view are ignored: HostSystem yields one host and any other
                // type yields the VMs from host.json. A real host follows the traversal over the
                // view's objects.
                string type = op.SelectSingleNode("v:specSet/v:propSet/v:type", ns).InnerText;
                StringBuilder objects = new StringBuilder();
                if ("HostSystem" == type)
                    objects.Append(ObjectContent("HostSystem", "ha-host", op.SelectNodes("v:specSet/v:propSet/v:pathSet", ns), HostProperty));
                else
                {
                    int i = 0;
                    foreach (JObject vm in m_host["vms"])
                        objects.Append(ObjectContent("VirtualMachine", (++i).ToString(), op.SelectNodes("v:specSet/v:propSet/v:pathSet", ns),
                            path => "runtime.powerState" == path ? "<val xsi:type=\"VirtualMachinePowerState\">" + Esc(vm["powerState"]) + "</val>" : null));
                }
                return "<RetrievePropertiesResponse xmlns=\"urn:vim25\">" + objects + "</RetrievePropertiesResponse>";
            }
            throw new FaultException("MethodNotFound", "Method not found: " + op.LocalName);
        }

        static string ObjectContent(string type, string id, XmlNodeList paths, Func<string, string> value)
        {
            StringBuilder sb = new StringBuilder(string.Format("<returnval><obj type=\"{0}\">{1}</obj>", type, id));
            foreach (XmlNode path in paths)
            {
                string val = value(path.InnerText);
                if (null != val)
                    sb.AppendFormat("<propSet><name>{0}</name>{1}</propSet>", path.InnerText, val);
            }
            return sb.Append("</returnval>").ToString();
        }

        static string HostProperty(string path)
        {
            switch (path)
            {
                case "summary.hardware":
                    return string.Format("<val xsi:type=\"HostHardwareSummary\"><vendor>{0}</vendor><model>{1}</model><memorySize>{2}</memorySize><cpuModel>{3}</cpuModel>" +
                        "<cpuMhz>{4}</cpuMhz><numCpuPkgs>{5}</numCpuPkgs><numCpuCores>{6}</numCpuCores></val>",
                        Esc(m_host["vendor"]), Esc(m_host["model"]), m_host["memoryBytes"], Esc(m_host["cpuModel"]), m_host["cpuMhz"], m_host["cpuPackages"], m_host["cpuCores"]);
                // Only two quick stats are given, where a real host also reports others such as
                // uptime.
                case "summary.quickStats":
                    return string.Format("<val xsi:type=\"HostListSummaryQuickStats\"><overallCpuUsage>{0}</overallCpuUsage><overallMemoryUsage>{1}</overallMemoryUsage></val>",
                        m_host["cpuMhzUsed"], m_host["memoryMBUsed"]);
                case "runtime.bootTime":
                    return "<val xsi:type=\"xsd:dateTime\">" + Esc(m_host["bootTime"]) + "</val>";
            }
            return null;
        }

        static string Esc(JToken value)
        {
            return System.Security.SecurityElement.Escape((string)value);
        }
    }
}
