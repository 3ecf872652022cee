/*
 * Writes a small nested configuration with XML_Writer, adds an empty element by hand, and records
 * every callback XML_Reader makes to fix the order and values the reader reports. A second test
 * checks that the decimal and hex parsers take only the forms the writer writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Confdev;
using Xunit;

namespace Tests
{
    public class XmlTests
    {
        [Fact]
        public void WrittenConfigurationReadsBack()
        {
            String file = Path.GetTempFileName();
            try
            {
                XML_Writer writer = new XML_Writer(file);
                writer.OpenTag("config");
                writer.WriteCommentTag("saved");
                writer.OpenTag("device");
                writer.WriteStringTag("name", " Quad ");
                writer.WriteDecTag("preset", -12);
                writer.WriteHexTag("reg", 0x1a);
                writer.CloseTag("device");
                writer.WriteStringTag("label", "");
                writer.CloseTag("config");
                writer.Close();
                String text = File.ReadAllText(file);
                // A tag one level down is indented by three spaces.
                Assert.Contains("   <device>", text);
                // an empty element as a hand-edited file holds it
                File.WriteAllText(file, text.Replace("</config>", "<program_addr/></config>"));

                List<String> seen = new List<String>();
                Func<String, XML_Reader.Tag_Delegate> tag = name =>
                    new XML_Reader.Tag_Delegate(name, value => seen.Add(name + "=" + (value ?? "null")));
                new XML_Reader().Read(file, new[] { tag("config"), tag("device"), tag("name"),
                                                    tag("preset"), tag("reg"), tag("label"), tag("program_addr") });

                // Each tag's callback gets null when it opens and its text when it closes; " Quad
                // " comes back trimmed to "Quad". Tags holding others close with "", as do the
                // empty label and the hand-added element, and the comment is not reported.
                Assert.Equal(new[] { "config=null", "device=null", "name=null", "name=Quad",
                                     "preset=null", "preset=-12", "reg=null", "reg=0x1a", "device=",
                                     "label=null", "label=", "program_addr=null", "program_addr=", "config=" }, seen);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ParsersTakeWrittenFormsOnly()
        {
            short dec;
            ushort hex;
            Assert.True(XML_Reader.TryDecParse("-12", out dec));
            Assert.Equal(-12, dec);
            Assert.False(XML_Reader.TryDecParse("", out dec));
            // 40000 is beyond a short's maximum of 32767, so parsing fails instead of wrapping.
            Assert.False(XML_Reader.TryDecParse("40000", out dec));
            Assert.True(XML_Reader.TryHexParse("0x1a", out hex));
            Assert.Equal(0x1a, hex);
            // Hex needs the 0x prefix and at least one digit after it.
            Assert.False(XML_Reader.TryHexParse("1A", out hex));
            Assert.False(XML_Reader.TryHexParse("0x", out hex));
        }
    }
}
