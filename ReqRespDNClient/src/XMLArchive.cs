/*
 * Serializes named, typed values into a flat XML text and reads them back by plain string search,
 * not with an XML parser. In write mode values are appended as <name t="type">value</name> lines,
 * and XMLStartElement brackets groups of them with <Obj-name ver="3"> tags in a using block. In
 * read mode every lookup scans forward from a shared parse position: XMLStartElement moves that
 * position to a group's start tag and, when disposed, to its closing tag. Each value read then
 * moves it just past the value it found. Reads must therefore come in the same order as the
 * writes; GetXML wraps the text in a prologue and a root element before it is sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Security.Permissions;

using System.Windows.Forms;

/// <summary>
/// Picks whether an archive (and each XMLStartElement made on it) appends text or searches it.
/// </summary>
public enum eXMLArchiveMode
{
    xamWRITE,
    xamREAD
};

namespace ReqRespDNClient
{
    /// <summary>
    /// Meant for a using block: construction opens a group and Dispose closes it in write mode or
    /// skips past it in read mode.
    /// </summary>
    public class XMLStartElement : IDisposable
    {
        private eXMLArchiveMode m_mode;
        private string m_elemName;
        XMLArchive m_pArch;
        /// <summary>
        /// Key is the index of the group's closing tag and Value its ver number; both are -1 and 0
        /// when the group was not found.
        /// </summary>
        KeyValuePair<int, UInt32> m_elemInfo;	// .first = closeBracketIndex; .second = version

        public XMLStartElement(XMLArchive arch, string elemName)
        {
            m_pArch = arch;
            m_elemName = elemName;
            m_mode = arch.GetMode();

            if (eXMLArchiveMode.xamWRITE == m_mode)
            {
                arch.StartElement(elemName);
            }
            else
            {
                Debug.Assert(eXMLArchiveMode.xamREAD == m_mode);
                // Searches forward from the current parse position and, if the group is found,
                // moves the position to its start tag.
                m_elemInfo = arch.SetParseLocationByElement(elemName);

                if (-1 == m_elemInfo.Key) // if the element was not found
                {
                    Debug.Assert(!m_elemName.StartsWith("Obj-m_scheduleDependencies"));
                }
            }
        }

        /// <summary>
        /// In read mode, jumping to the closing tag means later lookups start after this group. If
        /// the group was not found (Key -1), the position is left unchanged.
        /// </summary>
        public void Dispose()
        {
            if (eXMLArchiveMode.xamWRITE == m_mode)
                m_pArch.EndElement(m_elemName);
            else
                m_pArch.SetParseLocation(m_elemInfo.Key);
        }

        /// <summary>
        /// Read mode only; returns 0 when the group was not found.
        /// </summary>
        public UInt32 GetVersion()
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_mode);

            return m_elemInfo.Value;
        }
    };

    public class XMLArchive
    {
        private const string CDATA_START = "<![CDATA[";
        private const string CDATA_END = "]]>";
        private const int CDATA_START_LEN = 9;
        private const int CDATA_END_LEN = 3;

        /// <summary>
        /// Written into the ver attribute of every group start tag.
        /// </summary>
        private const UInt32 gXMLArchiveVersion	= 3;

        /// <summary>
        /// Write mode starts with room for 16384 characters to cut buffer regrowth while appending.
        /// </summary>
        public XMLArchive(eXMLArchiveMode archMode)
        {
            m_archMode = archMode;
            m_parseLocation = 0;
            if (eXMLArchiveMode.xamWRITE == archMode)
                m_xml.EnsureCapacity(16384);
        }

    	/// <summary>
    	/// The buffer itself holds no root element; each call wraps it in a fresh prologue and
    	/// root, so it can be called more than once.
    	/// </summary>
    	public string GetXML()
        {
            Debug.Assert(-1 == m_xml.ToString().IndexOf("</checksum>" , 0));

            string xml = "<?xml version=\"1.0\"?><checksum value=\"NOCRC\">\r\n";
            xml += m_xml.ToString();
            xml += "</checksum>";
            return xml;
        }

        public bool SetXML(string xml)
        {
            Debug.Assert(null != xml);
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            // The position is reset even when the input is rejected, but a null or empty string
            // keeps the previous buffer.
            m_parseLocation = 0;

            if (null == xml)
                return false;

            if (0 == xml.Length)
                return false;

            m_xml = new StringBuilder();
            m_xml.Append(xml);

            return true;
        }
        private void AppendElement(string elementXML)
        {
            m_xml.Append(elementXML);
        }

        // used by the XMLStartElement class
        public void StartElement(string elementName)
        {
            Debug.Assert(elementName.StartsWith("Obj-"));
            m_xml.AppendFormat("<{0} ver=\"{1}\">\r\n", elementName, gXMLArchiveVersion);
        }
        public void EndElement(string elementName)
        {
            Debug.Assert(elementName.StartsWith("Obj-"));
            m_xml.AppendFormat("</{0}>\r\n", elementName);
        }

        /// <summary>
        /// A startOverride of -1 means search from the current parse position. Each call builds the
        /// whole buffer as a string, so cost grows with archive size.
        /// </summary>
        int Find(string searchString, int startOverride)
        {
            int strtLocation = (int)m_parseLocation;
            if (-1 != startOverride)
                strtLocation = startOverride;

            return m_xml.ToString().IndexOf(searchString, strtLocation);
        }
        /// <summary>Looks for a specific element in the archive and positions the parse location to the beginning of that element.</summary>
        public KeyValuePair<int, UInt32> SetParseLocationByElement(string elementName)
        {
            int closeBracketIndex = -1;
            UInt32 version = 0;

            Debug.Assert(elementName.Length < 900);
            // Example: "Obj-Item" searches for "<Obj-Item ver=". The closing-tag search then
            // starts from the newly set position.
            string elementStart = string.Format("<{0} ver=", elementName);
            int found = Find(elementStart, -1);
            if (-1 != found)
            {
                m_parseLocation = (uint)found;

                string elementEnd = string.Format("</{0}>", elementName);
                closeBracketIndex = Find(elementEnd, -1);

                // The +1 skips the opening quote, so for <Obj-Item ver="3"> the buffer starts with
                // 3"> and the split on quote or space yields "3".
                string buf = m_xml.ToString().Substring(found + elementStart.Length + 1);

                version = UInt32.Parse(buf.Split(new char[] { '"', ' ' })[0]);

                return new KeyValuePair<int, uint>(closeBracketIndex, version);
            }
            else
            {
                Debug.Assert(elementStart.StartsWith("<Obj-m_scheduleDependencies ver="));
                return new KeyValuePair<int, uint>(closeBracketIndex, version);
            }
        }
        // used by the XMLStartElement class
        public void SetParseLocation(int newLocation)
        {
            // -1 is the not-found marker from SetParseLocationByElement and leaves the position
            // alone.
            if (-1 != newLocation)
                m_parseLocation = (uint)newLocation;
        }
        public eXMLArchiveMode GetMode()
        {
            return m_archMode;
        }

        /// <summary>Switches the archive to be used for read or write</summary>
        public void SwitchMode(eXMLArchiveMode mode)
        {
            // Changes only the mode; the buffer and parse position are kept, so text written in
            // write mode can be read back from position 0.
            m_archMode = mode;
        }

        // assembles a string that is an element in the XML archive
        private void BuildBufferFromPieces(ref string output, 
                                            string start, 
                                            string middle, 
                                            string end)
        {
            output = start + middle + end;
        }

        /// <summary>
        /// Example: name "n", type "DWORD", value "5" gives &lt;n t="DWORD"&gt;5&lt;/n&gt; followed
        /// by CRLF.
        /// </summary>
        private void BuildValueFromPieces(ref string output,
                                            string name,
                                            string typeName,
                                            string value)
        {
            output = string.Format("<{0} t=\"{1}\">{2}</{0}>\r\n",
                                    name, typeName, value);
        }

        private string XMLEscape(string s)
        {
            string x = "";
            if (null != s) x = s;

            // Ampersands are replaced first so the entities added by the later replacements are
            // not escaped a second time.
            x = x.Replace("&", "&amp;");
            x = x.Replace("<", "&lt;");
            x = x.Replace(">", "&gt;");
            x = x.Replace("'", "&#39;");
            x = x.Replace("\"", "&quot;");

            return x;
        }

        private string XMLUnescape(string val)
        {
            string a = "";
            if (null != val) a = val;

            a = a.Replace("&lt;", "<");
            a = a.Replace("&gt;", ">");
            a = a.Replace("&apos;", "'");	// this isn't proper XML, but is used on the web
            a = a.Replace("&#39;", "'");
            a = a.Replace("&quot;", "\"");
            // &amp; is decoded last, so "&amp;lt;" becomes the literal "&lt;" and not "<".
            a = a.Replace("&amp;", "&");
            return a;
        }
        // used for parsing values from the serialized XML stream
        private string GetValue(string name, string valType, ref bool bFound)
        {
            // Returns the raw text between the tags of the next <name t="…"> at or after the parse
            // position. bFound is false when the tag is missing or its type does not match, and ""
            // comes back in those cases.
            Debug.Assert(-1 == name.IndexOf('('));

            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bFound = false;

            Debug.Assert(name.Length < 900);
            string valStart = "";
            BuildBufferFromPieces(ref valStart, "<", name, " t=\"");

            int foundLocation = Find(valStart, -1);

            if (-1 == foundLocation)
            {
                return "";
            }

            string buf = m_xml.ToString();

            // Only the first valType.Length characters of the t attribute are compared. A mismatch
            // returns without moving the parse position.
            if (0 != string.Compare(buf, foundLocation + valStart.Length, valType, 0, valType.Length))
            {
                return "";
            }

            bFound = true;

            string valEnd = "";
            BuildBufferFromPieces(ref valEnd, "</", name, ">");

            // The closing tag is searched from the start tag, not from the parse position, so it
            // belongs to this value.
            int endLocation = Find(valEnd, foundLocation);
            if (!(-1 != endLocation && endLocation > foundLocation))
            {
                Debug.Assert(false);
                bFound = false;
                return "";
            }

            // Moves the position just inside the closing tag, so the next lookup cannot find this
            // same value again.
            m_parseLocation = (uint)(endLocation + 1);

            // now skip past the '>' and any <![CDATA[
            int continueString = foundLocation + valStart.Length;
            // Advances to the '>' that ends the start tag; the foundLocation counter stops the
            // loop at the closing tag.
            while (buf[continueString] != '>' && foundLocation < endLocation)
            {
                foundLocation++;
                continueString++;
            }

            // skip past the '>'
            continueString++;

            // A CDATA-wrapped value is unwrapped: for <n t="string"><![CDATA[a<b]]></n> the result
            // is "a<b".
            if (0 == string.Compare(buf, continueString, CDATA_START, 0, CDATA_START_LEN))
            {
                continueString += CDATA_START_LEN;
                endLocation -= CDATA_END_LEN;
                Debug.Assert(buf[endLocation] == ']');
            }

            string retVal = buf.Substring(continueString, endLocation - continueString);

            return retVal;
        }

        /// <summary>
        /// Writes a group Obj-name holding name_count and then one DWORD element per item, all
        /// under the same name.
        /// </summary>
        public void WriteToArchive(string name, UInt32[] val)
        {
            Debug.Assert(eXMLArchiveMode.xamWRITE == m_archMode);

            using (XMLStartElement se = new XMLStartElement(this, string.Format("Obj-{0}", name)))
            {
                WriteToArchive(string.Format("{0}_count", name), (UInt32)val.GetLength(0));

                foreach (UInt32 s in val)
                    WriteToArchive(name, s);
            }
        }
        public void WriteToArchive(string name, string[] val)
        {
            Debug.Assert(eXMLArchiveMode.xamWRITE == m_archMode);

            using (XMLStartElement se = new XMLStartElement(this, string.Format("Obj-{0}", name)))
            {
                WriteToArchive(string.Format("{0}_count", name), (UInt32)val.GetLength(0));

                foreach (string s in val)
                    WriteToArchive(name, s);
            }
        }
        /// <summary>
        /// Stored with type "DWORD" as a decimal string.
        /// </summary>
        public void WriteToArchive(string name, uint val)
        {
            Debug.Assert(eXMLArchiveMode.xamWRITE == m_archMode);

            string output = "";
            BuildValueFromPieces(ref output, name, "DWORD", val.ToString());
            AppendElement(output);
        }
        public void WriteToArchive(string name, string val)
        {
            Debug.Assert(eXMLArchiveMode.xamWRITE == m_archMode);

            string output = "";
            BuildValueFromPieces(ref output, name, "string", XMLEscape(val.ToString()));
            AppendElement(output);
        }
        public void WriteToArchive(string name, int val)
        {
            Debug.Assert(eXMLArchiveMode.xamWRITE == m_archMode);

            string output = "";
            // Stored as the unsigned bit pattern, so -1 is written as "4294967295"; the int reader
            // below reverses this.
            BuildValueFromPieces(ref output, name, "int", ((uint)val).ToString());
            AppendElement(output);
        }
        /// <summary>
        /// Every ReadFromArchive overload sets val to defaultVal when the value is missing or has
        /// another type, and returns whether it was found.
        /// </summary>
        public bool ReadFromArchive(string name, ref UInt16 val, UInt16 defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            string foundVal = GetValue(name, "WORD", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                val = Convert.ToUInt16(foundVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(string name, ref UInt32 val, UInt32 defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            string foundVal = GetValue(name, "DWORD", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                val = Convert.ToUInt32(foundVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(string name, ref int val, int defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            // Accepts type "long" first and then "int". When the first lookup fails it does not
            // move the parse position, so the second lookup starts from the same place.
            string foundVal = GetValue(name, "long", ref bFound);
            if (!bFound)
                foundVal = GetValue(name, "int", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                // Parsed as unsigned and then reinterpreted: "4294967295" becomes -1.
                UInt32 v = Convert.ToUInt32(foundVal);
                val = BitConverter.ToInt32(BitConverter.GetBytes(v), 0);
            }
            return bFound;
        }
        public bool ReadFromArchive(string name, ref bool val, bool defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            string foundVal = GetValue(name, "bool", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                // Any nonzero integer text reads as true; text that is not an integer makes
                // Convert.ToInt32 throw.
                if (0 == Convert.ToInt32(foundVal))
                    val = false;
                else
                    val = true;
            }
            return bFound;
        }
        public bool ReadFromArchive(string name, ref double val, double defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            string foundVal = GetValue(name, "double", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                val = Convert.ToDouble(foundVal);
            }

            return bFound;
        }
        public bool ReadFromArchive(string name, ref Int64 val, Int64 defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            string foundVal = GetValue(name, "__int64", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                val = Convert.ToInt64(foundVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(string name, ref string val, string defaultVal)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            bool bFound = false;
            string foundVal = GetValue(name, "string", ref bFound);

            if (!bFound)
                val = defaultVal;
            else
            {
                val = XMLUnescape(foundVal);
            }
            return bFound;
        }
        /// <summary>
        /// val must already exist. Reads group Obj-name, its name_count, and then that many
        /// first/second string pairs in order; a repeated key keeps the last value. Always returns
        /// true.
        /// </summary>
        public bool ReadFromArchive(string name, ref Dictionary<string, string> val)
        {
            Debug.Assert(eXMLArchiveMode.xamREAD == m_archMode);

            using (XMLStartElement se = new XMLStartElement(this, string.Format("Obj-{0}", name)))
            {
                UInt32 count = 0;
                // A missing count reads as 0, so no pairs are read.
                ReadFromArchive(string.Format("{0}_count", name), ref count, 0);

                for (UInt32 i = 0; i < count; i++)
                {
                    string first = "";
                    string second = "";

                    ReadFromArchive("first", ref first, "");
                    ReadFromArchive("second", ref second, "");
                    val[first] = second;
                }
            }

            return true;
        }

        /// <summary>
        /// Works on the archive passed in, not on this one. listName is used as given, with no
        /// "Obj-" prefix, and must match the stored group name exactly.
        /// </summary>
        public void GetNameValueArray(ref XMLArchive arch, string listName, 
            ref List<Dictionary<string, string>> v)
        {
            using (XMLStartElement se = new XMLStartElement(arch, listName))
            {
                // v is always replaced with a new list, even if it held entries before.
                v = new List<Dictionary<string, string>>();
                UInt32 count = 0;
                arch.ReadFromArchive("count", ref count, 0);

                for (UInt32 i = 0; i < count; i++)
                {
                    Dictionary<string, string> m_pairs = new Dictionary<string, string>();
                    arch.ReadFromArchive("Item", ref m_pairs);
                    v.Add(m_pairs);
                }
            }
        }

        /// <summary>
        /// Holds the XML built in write mode or loaded by SetXML for reading; searches run over its
        /// whole text.
        /// </summary>
        private StringBuilder m_xml = new StringBuilder();
        /// <summary>
        /// Character index where read-mode searches begin; it only moves forward during normal
        /// reads, so values must be read in the order they were written.
        /// </summary>
        private uint m_parseLocation;
        private eXMLArchiveMode m_archMode;
    }
}
