/*
 * Fetches a WMI query for one device from the request service, runs it against the named computer
 * and namespace through System.Management, and posts each returned object back as string
 * name-value pairs. step records the phase reached: 1 for fetching and reading the request, 2 for
 * the query and the result XML. A failure replaces the whole result with ERRID set to that step
 * and ERRINFO set to the message. The post runs after success and failure alike.
 */
using System;
using System.Collections.Generic;
using System.Management;
using ReqRespDNClient;

namespace PAWMI
{
    public class GetWMI
    {
        const uint RID_GET_WMI_REQUEST = 36;
        const uint RID_PUT_WMI_RESULT = 37;

        /// <summary>
        /// Gets the device's WMI request from the service, runs its query and posts the objects, or
        /// ERRID and ERRINFO when a step fails.
        /// </summary>
        public void HandleWMIRequest(string deviceID)
        {
            XMLArchive result = new XMLArchive(eXMLArchiveMode.xamWRITE);
            int step = 1;
            try
            {
                Request req = new Request();
                string data = "";
                Request.rrCode rc = Request.rrCode.E_UNKNOWN;
                // Both the transport result and rc must report success; otherwise the thrown
                // message carries rc.
                if (!req.SendRequest(RID_GET_WMI_REQUEST, string.Format("<DEXID>{0}</DEXID>", deviceID), ref data, ref rc, true, "GetWMI-GetRequest") || Request.rrCode.S_SUCCESS != rc)
                    throw new Exception(string.Format("WMI request not received: {0}", rc));

                XMLArchive wmiRequest = new XMLArchive(eXMLArchiveMode.xamREAD);
                string computer = "", nameSpace = "", query = "", user = "", pw = "";
                wmiRequest.SetXML(data);
                wmiRequest.ReadFromArchive("COMPUTER", ref computer, ".");
                wmiRequest.ReadFromArchive("NAMESPACE", ref nameSpace, "root\\cimv2");
                wmiRequest.ReadFromArchive("QUERY", ref query, "");
                wmiRequest.ReadFromArchive("USER", ref user, "");
                wmiRequest.ReadFromArchive("PW", ref pw, "");

                step = 2;
                ConnectionOptions options = new ConnectionOptions();
                if (0 != user.Length)
                {
                    options.Username = user;
                    options.Password = pw;
                }
                // With the defaults the scope path is \\.\root\cimv2, the local machine's cimv2
                // namespace.
                ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\{1}", computer, nameSpace), options);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
                List<Dictionary<string, string>> objects = new List<Dictionary<string, string>>();
                foreach (ManagementObject obj in searcher.Get())
                {
                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    foreach (PropertyData property in obj.Properties)
                        properties[property.Name] = null == property.Value ? "" : property.Value.ToString();
                    objects.Add(properties);
                }

                // the layout that XMLArchive.GetNameValueArray reads
                using (new XMLStartElement(result, "Obj-Results"))
                {
                    // For two objects of three properties each this writes count 2, then per
                    // Obj-Item an Item_count of 3 followed by three first/second pairs.
                    result.WriteToArchive("count", (uint)objects.Count);
                    foreach (Dictionary<string, string> properties in objects)
                    {
                        using (new XMLStartElement(result, "Obj-Item"))
                        {
                            result.WriteToArchive("Item_count", (uint)properties.Count);
                            foreach (KeyValuePair<string, string> property in properties)
                            {
                                result.WriteToArchive("first", property.Key);
                                result.WriteToArchive("second", property.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("GetWMI.HandleWMIRequest", e.Message);
                // A fresh archive drops any partial Obj-Results written before the failure.
                result = new XMLArchive(eXMLArchiveMode.xamWRITE);
                result.WriteToArchive("ERRID", step);
                result.WriteToArchive("ERRINFO", e.Message);
            }

            Request post = new Request();
            string outXML = null;
            Request.rrCode postRC = Request.rrCode.S_SUCCESS;
            // The result XML goes inside DATA unescaped, and neither the post's return value nor
            // postRC is examined.
            post.SendRequest(RID_PUT_WMI_RESULT, string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", deviceID, result.GetXML()), ref outXML, ref postRC, true, "GetWMI-PutResult");
        }
    }
}
