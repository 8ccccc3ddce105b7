/*
 * Speaks the vSphere SOAP protocol over HttpWebRequest. Each operation is formatted into an
 * envelope and posted, and its response element is copied without namespaces so plain XPath paths
 * can read it. Calls go in order: Connect fetches the service content whose managed object
 * references later operations take, and Login opens a session whose cookie goes with each later
 * request. Only then can the query methods fill the nullable host and VM properties, through a
 * container view over the root folder and the property collector. A fault becomes an exception,
 * except that a lost session may be renewed once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace VMWareClient
{
    /// <summary>
    /// Client of an ESX host's vSphere SOAP API (urn:vim25) at https://server/sdk.
    /// </summary>
    public class VMWareHost
    {
        private readonly string m_url;
        /// <summary>
        /// One container serves all calls, so the session cookie set by Login goes with every later
        /// request.
        /// </summary>
        private readonly CookieContainer m_cookies = new CookieContainer();
        /// <summary>
        /// Set only after a successful Login; Call takes a non-null m_user as the sign that a
        /// session can be renewed.
        /// </summary>
        private string m_user;
        private string m_password;
        /// <summary>
        /// Filled by Connect. MoRef and RetrieveProperties read it, so before Connect they fail
        /// with a null reference.
        /// </summary>
        private XmlElement m_serviceContent;

        public VMWareHost(string server)
        {
            m_url = string.Format("https://{0}/sdk", server);
            ConnectionState = ConnectionState.Disconnected;
        }

        public bool AutomaticallyRefreshStaleConnection { get; set; }
        /// <summary>Accepts the host's self-signed certificate, for this client's requests only.</summary>
        public bool IgnoreCertificateErrors { get; set; }
        /// <summary>
        /// Moves from Disconnected to Connected to Authenticated, and is Stale only while Call
        /// renews a session.
        /// </summary>
        public ConnectionState ConnectionState { get; private set; }

        public string VMWareProductName { get; private set; }
        public string VMWareVersion { get; private set; }
        public DateTime? BootTimeUTC { get; private set; }
        public string CpuModel { get; private set; }
        public int? NumberOfCpuPackages { get; private set; }
        public int? CpuMhz { get; private set; }
        public long? MemoryInstalledMB { get; private set; }
        public string SystemVendor { get; private set; }
        public string SystemModel { get; private set; }
        public int? CpuUsagePercentage { get; private set; }
        public int? MemoryUsagePercentage { get; private set; }
        public int? RunningVirtualMachineCount { get; private set; }
        public int? VirtualMachineCount { get; private set; }

        public void Connect()
        {
            m_serviceContent = Call("<RetrieveServiceContent><_this type=\"ServiceInstance\">ServiceInstance</_this></RetrieveServiceContent>", false)["returnval"];
            VMWareProductName = Text(m_serviceContent, "about/name");
            VMWareVersion = Text(m_serviceContent, "about/version");
            ConnectionState = ConnectionState.Connected;
        }

        public void Login(string user, string pw)
        {
            // User and password are XML-escaped, with null turned into an empty string, so
            // characters such as & or < can't break the envelope.
            Call(string.Format("<Login>{0}<userName>{1}</userName><password>{2}</password></Login>",
                MoRef("sessionManager"), Escape(user), Escape(pw)), false);
            m_user = user;
            m_password = pw;
            ConnectionState = ConnectionState.Authenticated;
        }

        public void QueryStaticHostInformation()
        {
            // Only the first HostSystem returned is read.
            XmlElement host = RetrieveProperties("HostSystem", "summary.hardware", "runtime.bootTime").SelectSingleNode("returnval") as XmlElement;
            CpuModel = Text(host, "propSet[name='summary.hardware']/val/cpuModel");
            NumberOfCpuPackages = Convert.ToInt32(Text(host, "propSet[name='summary.hardware']/val/numCpuPkgs"));
            CpuMhz = Convert.ToInt32(Text(host, "propSet[name='summary.hardware']/val/cpuMhz"));
            // memorySize is in bytes: 17179869184 / 1048576 gives 16384 MB.
            MemoryInstalledMB = Convert.ToInt64(Text(host, "propSet[name='summary.hardware']/val/memorySize")) / (1024 * 1024);
            SystemVendor = Text(host, "propSet[name='summary.hardware']/val/vendor");
            SystemModel = Text(host, "propSet[name='summary.hardware']/val/model");
            BootTimeUTC = XmlConvert.ToDateTime(Text(host, "propSet[name='runtime.bootTime']/val"), XmlDateTimeSerializationMode.Utc);
        }

        /// <summary>CPU use against all cores at their clock speed, memory use against the memory installed.</summary>
        public void QueryVariableHostInformation()
        {
            XmlElement host = RetrieveProperties("HostSystem", "summary.hardware", "summary.quickStats").SelectSingleNode("returnval") as XmlElement;
            // Total capacity is clock times cores: 2400 MHz on 8 cores gives 19200 MHz, so an
            // overallCpuUsage of 4800 yields 25.
            double cpuMhzTotal = Convert.ToDouble(Text(host, "propSet[name='summary.hardware']/val/cpuMhz")) *
                Convert.ToDouble(Text(host, "propSet[name='summary.hardware']/val/numCpuCores"));
            double memoryMB = Convert.ToDouble(Text(host, "propSet[name='summary.hardware']/val/memorySize")) / (1024 * 1024);
            CpuUsagePercentage = (int)Math.Round(100 * Convert.ToDouble(Text(host, "propSet[name='summary.quickStats']/val/overallCpuUsage")) / cpuMhzTotal);
            // overallMemoryUsage is in MB like memoryMB, so 4096 used of 16384 gives 25.
            MemoryUsagePercentage = (int)Math.Round(100 * Convert.ToDouble(Text(host, "propSet[name='summary.quickStats']/val/overallMemoryUsage")) / memoryMB);
        }

        public void QueryVirtualMachineInformation()
        {
            XmlNodeList vms = RetrieveProperties("VirtualMachine", "runtime.powerState").SelectNodes("returnval");
            int running = 0;
            foreach (XmlElement vm in vms)
            {
                // Only the exact state poweredOn counts; poweredOff and suspended do not.
                if ("poweredOn" == Text(vm, "propSet[name='runtime.powerState']/val"))
                    running++;
            }
            VirtualMachineCount = vms.Count;
            RunningVirtualMachineCount = running;
        }

        /// <summary>Reads the named properties of every object of one type under the root folder.</summary>
        private XmlElement RetrieveProperties(string type, params string[] paths)
        {
            // Each call creates a new recursive view of the type under the root folder; the
            // returned text is the view's id.
            XmlElement view = Call(string.Format("<CreateContainerView>{0}<container type=\"Folder\">{1}</container><type>{2}</type><recursive>true</recursive></CreateContainerView>",
                MoRef("viewManager"), Text(m_serviceContent, "rootFolder"), type), true);
            StringBuilder pathSet = new StringBuilder();
            foreach (string path in paths)
                pathSet.AppendFormat("<pathSet>{0}</pathSet>", path);
            // The object set starts at the view with skip true, so the view itself yields no
            // properties, and the TraversalSpec follows its view property to the contained
            // objects. The xsi prefix relies on the declaration in Call's envelope.
            return Call(string.Format("<RetrieveProperties>{0}<specSet><propSet><type>{1}</type>{2}</propSet>" +
                "<objectSet><obj type=\"ContainerView\">{3}</obj><skip>true</skip><selectSet xsi:type=\"TraversalSpec\"><name>view</name><type>ContainerView</type><path>view</path><skip>false</skip></selectSet></objectSet>" +
                "</specSet></RetrieveProperties>", MoRef("propertyCollector"), type, pathSet, view.InnerText), true);
        }

        /// <summary>
        /// Posts one operation and returns its response element. A SOAP fault throws with its
        /// message; a NotAuthenticated fault after a login refreshes the session once when
        /// AutomaticallyRefreshStaleConnection is set.
        /// </summary>
        private XmlElement Call(string operation, bool bMayRefresh)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"urn:vim25\"><soapenv:Body>" + operation + "</soapenv:Body></soapenv:Envelope>";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m_url);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            req.Headers.Add("SOAPAction", "urn:vim25/6.0");
            req.CookieContainer = m_cookies;
            // Without keep-alive each call opens its own connection, with a 30 second timeout.
            req.KeepAlive = false;
            req.Timeout = 30000;
            if (IgnoreCertificateErrors)
                req.ServerCertificateValidationCallback = delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return true; };
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            using (Stream s = req.GetRequestStream())
                s.Write(data, 0, data.Length);

            string reply;
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                    reply = reader.ReadToEnd();
            }
            catch (WebException e)
            {
                // A SOAP fault arrives as an HTTP error, so its body is read from the exception's
                // response. Without a response, as on a timeout, the exception goes on.
                if (null == e.Response)
                    throw;
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                    reply = reader.ReadToEnd();
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reply);
            XmlElement body = doc.DocumentElement["Body", "http://schemas.xmlsoap.org/soap/envelope/"];
            XmlElement fault = body["Fault", "http://schemas.xmlsoap.org/soap/envelope/"];
            if (null == fault)
                return StripNamespaces(body.FirstChild as XmlElement);

            XmlNode detail = fault["detail"] == null ? null : fault["detail"].FirstChild;
            // NotAuthenticated matches detail elements such as NotAuthenticatedFault. Connect and
            // Login pass false, so they never start a renewal themselves.
            if (bMayRefresh && AutomaticallyRefreshStaleConnection && null != m_user && null != detail && detail.LocalName.StartsWith("NotAuthenticated"))
            {
                ConnectionState = ConnectionState.Stale;
                Connect();
                Login(m_user, m_password);
                // The retry passes false, so a second fault throws instead of looping.
                return Call(operation, false);
            }
            throw new Exception(fault["faultstring"] == null ? fault.InnerText : fault["faultstring"].InnerText);
        }

        /// <summary>Copies the element without namespaces, so the paths above need none.</summary>
        private static XmlElement StripNamespaces(XmlElement element)
        {
            XmlDocument doc = new XmlDocument();
            // Drops tag prefixes and the xmlns and xsi:type attributes: <soapenv:Body> becomes
            // <Body> and <val xsi:type="X"> becomes <val>. Unprefixed attributes such as type stay
            // for MoRef.
            doc.LoadXml(System.Text.RegularExpressions.Regex.Replace(element.OuterXml, "(<|</)[A-Za-z0-9]+:|\\s(xmlns(:\\w+)?|xsi:type)=\"[^\"]*\"", "$1"));
            return doc.DocumentElement;
        }

        private string MoRef(string name)
        {
            XmlElement moRef = m_serviceContent[name];
            // <sessionManager type="SessionManager">ha-sessionmgr</sessionManager> becomes <_this
            // type="SessionManager">ha-sessionmgr</_this>, the target of the operation.
            return string.Format("<_this type=\"{0}\">{1}</_this>", moRef.GetAttribute("type"), moRef.InnerText);
        }

        private static string Text(XmlNode node, string path)
        {
            XmlNode found = node.SelectSingleNode(path);
            // A missing path aborts the calling query. Properties it already set stay updated, and
            // later ones keep their old values.
            if (null == found)
                throw new Exception(string.Format("The host's answer holds no {0}", path));
            return found.InnerText;
        }

        private static string Escape(string s)
        {
            return System.Security.SecurityElement.Escape(s ?? "");
        }
    }
}
