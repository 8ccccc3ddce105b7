// Stand-in for WMI of a target Windows computer, which can't be had here (Mono's System.Management
// throws NotImplementedException): the members that PAWMI calls, answering WQL
// "SELECT <* or names> FROM <Class>" from $WMI_STANDIN/<computer>/<Class>.json, an array of instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// Reads instances from JSON files instead of querying a computer over WMI; a missing computer
    /// folder or class file raises ManagementException.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The options are dropped and nothing connects, whereas the library logs on with these
        /// credentials.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class PropertyData
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection : List<PropertyData> { }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class ManagementObjectCollection : List<ManagementObject> { }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope m_scope;
        private readonly ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only a bare SELECT ... FROM is accepted, so a WHERE clause that WMI would evaluate
            // fails here as an invalid query.
            Match query = Regex.Match(m_query.QueryString ?? "", @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
                throw new ManagementException("Invalid query");
            Match path = Regex.Match(m_scope.Path, @"^\\\\([^\\]+)\\");
            string computer = path.Success ? path.Groups[1].Value : ".";
            if ("." == computer || "localhost" == computer.ToLower())
                computer = Environment.MachineName;

            string dir = System.IO.Path.Combine(Environment.GetEnvironmentVariable("WMI_STANDIN") ?? "", computer);
            if (!Directory.Exists(dir))
                throw new ManagementException(string.Format("The RPC server {0} is unavailable", computer));
            string file = System.IO.Path.Combine(dir, query.Groups[2].Value + ".json");
            if (!File.Exists(file))
                throw new ManagementException("Invalid class " + query.Groups[2].Value);

            string[] selected = query.Groups[1].Value.Split(',').Select(name => name.Trim()).ToArray();
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (JObject instance in JsonConvert.DeserializeObject<JArray>(File.ReadAllText(file), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }))
            {
                ManagementObject obj = new ManagementObject();
                foreach (JProperty property in instance.Properties())
                {
                    if ("*" == selected[0] || selected.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                        obj.Properties.Add(new PropertyData { Name = property.Name, Value = ((JValue)property.Value).Value });
                }
                result.Add(obj);
            }
            return result;
        }
    }
}
