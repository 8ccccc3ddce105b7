// Stand-in for the outside command-line parser CommandLine.Utility.Arguments, which no registry
// serves: only the constructor and the indexer that the programs call.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CommandLine.Utility
{
    public class Arguments
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Takes -NAME=value and /NAME:value; other items are skipped.</summary>
        public Arguments(string[] args)
        {
            foreach (string arg in args)
            {
                Match m = Regex.Match(arg, "^[-/]([^=:/]+)[=:](.*)$", RegexOptions.Singleline);
                if (m.Success)
                    m_values[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
            }
        }

        /// <summary>The value of the named parameter, or null when it is absent.</summary>
        public string this[string name]
        {
            get { return m_values.TryGetValue(name, out string value) ? value : null; }
        }
    }
}
