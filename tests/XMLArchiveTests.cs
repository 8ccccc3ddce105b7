/*
 * Checks XMLArchive in both modes. A write-mode archive builds XML, and a read-mode archive loaded
 * with SetXML returns the values by element name in the order written. The tests also read XML
 * typed the way other writers type it, arrays written with a count element, nested name/value
 * lists entered through XMLStartElement, and absent names, which fall back to the supplied
 * default.
 */
using System.Collections.Generic;
using ReqRespDNClient;
using Xunit;

namespace Tests
{
    public class XMLArchiveTests
    {
        private static XMLArchive Reader(string xml)
        {
            XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
            // SetXML reports whether the text loaded; the last test shows an empty string gives
            // false.
            Assert.True(arch.SetXML(xml));
            return arch;
        }

        [Fact]
        public void ValuesAreReadBackInOrder()
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // 4000000000 is above int.MaxValue, so this checks that the full unsigned range
            // survives; A is written twice to show that reads of one name advance in order.
            w.WriteToArchive("A", 4000000000u);
            // Markup, quotes and an already escaped entity must come back unchanged, so escaping
            // is neither lost nor applied twice.
            w.WriteToArchive("S", "<a href='x'>\"Tom & Jerry\"</a> &amp;lt;");
            w.WriteToArchive("I", -7);
            w.WriteToArchive("A", 2u);

            XMLArchive r = Reader(w.GetXML());
            uint a = 0, a2 = 0;
            string s = null;
            int i = 0;
            Assert.True(r.ReadFromArchive("A", ref a, 0));
            Assert.True(r.ReadFromArchive("S", ref s, ""));
            Assert.True(r.ReadFromArchive("I", ref i, 0));
            Assert.True(r.ReadFromArchive("A", ref a2, 0));
            Assert.Equal(new object[] { 4000000000u, "<a href='x'>\"Tom & Jerry\"</a> &amp;lt;", -7, 2u }, new object[] { a, s, i, a2 });
        }

        [Fact]
        public void TypesOfOtherWritersAreRead()
        {
            // Values are typed by the t attribute, as other writers emit them, under a checksum
            // root.
            XMLArchive r = Reader("<checksum><W t=\"WORD\">65535</W><B t=\"bool\">2</B><D t=\"double\">2.5</D>" +
                "<L t=\"__int64\">-9000000000</L><O t=\"long\">4294967294</O><C t=\"string\"><![CDATA[a<b]]></C></checksum>");
            ushort w = 0;
            bool b = false;
            double d = 0;
            long l = 0;
            int o = 0;
            string c = null;
            r.ReadFromArchive("W", ref w, 0);
            // The stored 2 is expected to read as true, so a nonzero value counts as true.
            r.ReadFromArchive("B", ref b, false);
            r.ReadFromArchive("D", ref d, 0);
            r.ReadFromArchive("L", ref l, 0);
            // Stored as "long" but read into an int: 4294967294 is 2^32 − 2, which as a 32-bit
            // signed value is -2.
            r.ReadFromArchive("O", ref o, 0);
            // The CDATA section is expected to yield its text with the < as written.
            r.ReadFromArchive("C", ref c, "");
            Assert.Equal(new object[] { (ushort)65535, true, 2.5, -9000000000L, -2, "a<b" }, new object[] { w, b, d, l, o, c });
        }

        [Fact]
        public void ArraysHoldTheirCountAndValues()
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // An array is expected as an Obj-<name> element holding <name>_count and then one
            // <name> element per value.
            w.WriteToArchive("N", new uint[] { 3, 1 });
            w.WriteToArchive("T", new[] { "x", "y & z" });

            XMLArchive r = Reader(w.GetXML());
            uint count = 0, n1 = 0, n2 = 0, tCount = 0;
            string t1 = null, t2 = null;
            // XMLStartElement enters the element for the reads inside the using and leaves it when
            // disposed.
            using (new XMLStartElement(r, "Obj-N"))
            {
                r.ReadFromArchive("N_count", ref count, 0);
                r.ReadFromArchive("N", ref n1, 0);
                r.ReadFromArchive("N", ref n2, 0);
            }
            using (new XMLStartElement(r, "Obj-T"))
            {
                r.ReadFromArchive("T_count", ref tCount, 0);
                r.ReadFromArchive("T", ref t1, "");
                r.ReadFromArchive("T", ref t2, "");
            }
            Assert.Equal(new object[] { 2u, 3u, 1u, 2u, "x", "y & z" }, new object[] { count, n1, n2, tCount, t1, t2 });
        }

        [Fact]
        public void NameValueReadersReadTheirLayout()
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // Builds by hand the layout GetNameValueArray reads: a count, then one Obj-Item per
            // entry, each holding Item_count and that many first/second pairs.
            using (new XMLStartElement(w, "Obj-List"))
            {
                w.WriteToArchive("count", 2u);
                foreach (string v in new[] { "1", "2" })
                {
                    using (new XMLStartElement(w, "Obj-Item"))
                    {
                        w.WriteToArchive("Item_count", 3u);
                        // K appears twice in each item, so the later pair decides its value.
                        foreach (string[] pair in new[] { new[] { "K", v }, new[] { "Name", "n" + v }, new[] { "K", "last" + v } })
                        {
                            w.WriteToArchive("first", pair[0]);
                            w.WriteToArchive("second", pair[1]);
                        }
                    }
                }
            }
            // Written after the list so the test can show that the reader is left just past it.
            w.WriteToArchive("AFTER", 9u);

            XMLArchive r = Reader(w.GetXML());
            List<Dictionary<string, string>> list = null;
            // The archive is passed to itself by ref; list starts null and comes back filled.
            r.GetNameValueArray(ref r, "Obj-List", ref list);
            Assert.Equal(2, list.Count);
            // K holds last2, not 2, because the second K replaced the first.
            Assert.Equal(new Dictionary<string, string> { { "K", "last2" }, { "Name", "n2" } }, list[1]);
            uint after = 0;
            Assert.True(r.ReadFromArchive("AFTER", ref after, 0));
            Assert.Equal(9u, after);
        }

        [Fact]
        public void MissingValuesAndElementsLeaveTheDefault()
        {
            XMLArchive r = Reader(new XMLArchive(eXMLArchiveMode.xamWRITE).GetXML());
            uint n = 1;
            string s = null;
            // A failed read returns false and still sets the default, so n goes from 1 to 5.
            Assert.False(r.ReadFromArchive("N", ref n, 5));
            Assert.False(r.ReadFromArchive("S", ref s, "def"));
            Assert.Equal(5u, n);
            Assert.Equal("def", s);

            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Unlike the value reads, reading an absent dictionary returns true and leaves the
            // dictionary empty.
            Assert.True(r.ReadFromArchive("Item", ref dict));
            Assert.Empty(dict);
            List<Dictionary<string, string>> list = null;
            // An absent list still comes back as an empty list, not null.
            r.GetNameValueArray(ref r, "Obj-List", ref list);
            Assert.Empty(list);
            Assert.False(new XMLArchive(eXMLArchiveMode.xamREAD).SetXML(""));
        }
    }
}
