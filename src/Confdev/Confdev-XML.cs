/*
 * Saves and restores configuration as XML. XML_Writer emits one tag per line and tracks nesting
 * depth to indent; OpenTag and CloseTag calls must be paired, and Close must be called to flush
 * the file. XML_Reader walks a file node by node and dispatches each element's start and end to a
 * callback chosen by tag name from a caller-supplied list, passing trimmed text at the end tag.
 * Failures opening the output file and any failure while reading are shown in a message box
 * instead of reaching the caller. The parse helpers turn callback strings back into numbers.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;

namespace Confdev
{
    #region XML configuration save/restore

    public class XML_Writer
    {
        /// <summary>
        /// Current nesting level; each level adds three spaces before a line.
        /// </summary>
        private byte tagDepth;
        private System.IO.StreamWriter output_stream;

        public XML_Writer(string filename)
        {
            tagDepth = 0;

            try
            {
                output_stream = new System.IO.StreamWriter(filename);
            }
            catch(System.IO.IOException ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "XML Save",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Exclamation);
                // With the file unavailable, writes go to Stream.Null, so later calls still
                // succeed but produce no output.
                output_stream = new System.IO.StreamWriter(System.IO.Stream.Null);
            }
        }

        private void putIndentation()
        {
            byte i;
            for(i=0; i<tagDepth; i++)
            {
                output_stream.Write("   ");
            }
        }

        internal void Close()
        {
            output_stream.Close();
        }

        internal void OpenTag(string tag)
        {
            putIndentation();
            // Depth rises after indenting, so the open tag sits at its parent's level and its
            // children one level deeper.
            tagDepth++;
            output_stream.WriteLine('<' + tag + '>');
        }

        internal void CloseTag(string tag)
        {
            // The guard keeps an unmatched close from wrapping the byte depth around to 255.
            if(tagDepth > 0)
                tagDepth--;
            putIndentation();
            output_stream.WriteLine("</" + tag + '>');
        }

        internal void WriteCommentTag(string val)
        {
            putIndentation();
            output_stream.WriteLine("<!-- " + val + " -->");
        }

        internal void WriteStringTag(string tag, string val)
        {
            putIndentation();
            // Whole element on one line; tag "a" with value "b" gives <a>b</a>.
            output_stream.WriteLine('<' + tag + '>' + val + "</" + tag + '>');
        }

        internal void WriteDecTag(string tag, int val)
        {
            putIndentation();
            string s = val.ToString();
            output_stream.WriteLine('<' + tag + '>' + s + "</" + tag + '>');
        }

        internal void WriteHexTag(string tag, uint val)
        {
            putIndentation();
            // Lowercase hex without leading zeros; 255 is written as <tag>0xff</tag>, the form
            // TryHexParse reads back.
            string s = val.ToString("x");
            output_stream.WriteLine('<' + tag + ">0x" + s + "</" + tag + '>');
        }
    }

    class XML_Reader
    {
        public class Tag_Delegate
        {
            /// <summary>
            /// Receives null at an element's start and the collected text at its end.
            /// </summary>
            public delegate void tag_action_type(string value);

            public string tag_name;
            public tag_action_type tag_action;

            public Tag_Delegate(string tag_name, tag_action_type tag_action)
            {
                this.tag_name = tag_name;
                this.tag_action = tag_action;
            }
        }

        public void Read(string file_name, Tag_Delegate[] tag_list)
        {
            XmlReader reader = null;
            System.IO.StreamReader r = null;

            try
            {
                string value = string.Empty;

                r = new System.IO.StreamReader(file_name);
                reader = XmlReader.Create(r);

                // This first switch only echoes the structure to the console and does not affect
                // dispatch.
                while(reader.Read())
                {
                    switch(reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if(reader.IsEmptyElement)
                                Console.WriteLine("<{0}> IsEmptyElement", reader.Name);
                            else
                                Console.WriteLine("<{0}>", reader.Name);
                            break;
                        case XmlNodeType.Text:
                            Console.WriteLine("Text {0}", reader.Value);
                            break;
                        case XmlNodeType.EndElement:
                            Console.WriteLine("</{0}>", reader.Name);
                            break;
                        default:
                            break;
                    }


                    switch(reader.NodeType)
                    {
                        case XmlNodeType.Attribute:
                            break;
                        case XmlNodeType.Text:
                            // Text is held until the next end element hands it to that element's
                            // callback.
                            value = reader.Value;
                            value = value.Trim();
                            break;
                        case XmlNodeType.Element:
                        case XmlNodeType.EndElement:
                            // Start and end nodes are both matched by name; the first matching
                            // entry handles the node.
                            bool found = false;
                            string tag_name = reader.Name;
                            foreach (Tag_Delegate td in tag_list)
                            {
                                if(td.tag_name == tag_name)
                                {
                                    found = true;
                                    if(reader.NodeType == XmlNodeType.Element)
                                    {
                                        // Clearing the value stops text seen before this element
                                        // from reaching its end callback.
                                        td.tag_action(null);
                                        value = string.Empty;
                                        // An empty element such as <program_addr/> produces no
                                        // EndElement node, so execution falls through to a second
                                        // call with an empty string in place of the end.
                                        if(!reader.IsEmptyElement) // *** added for proper operation of empty <program_addr/> tag ***
                                            break;
                                    }
                                    else
                                    {
                                        // For <a> 12 </a> the callback gets "12".
                                        td.tag_action(value);
                                        value = string.Empty;
                                        break;
                                    }
                                    td.tag_action(value);
                                    break;
                                }
                            }
                            // Any unlisted name stops the whole read; callbacks already made for
                            // earlier tags keep their effects.
                            if(!found)
                            {
                                string message = "unknown tag: " + reader.Name;
                                throw new XmlException(message);
                            }
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                // Read returns normally after the message, so the caller gets no sign of failure.
                MessageBox.Show(ex.Message, "XML Syntax", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            // Both readers are closed whether reading finished or failed.
            if (r != null)
            {
                r.Close();
            }
            if (reader != null)
                reader.Close();
        }

        public static bool TryDecParse(string reg_addr, out short value)
        {
            value = 0;
            // Empty input gives false with value 0; otherwise short.TryParse decides, so values
            // outside -32768..32767 fail.
            if(reg_addr != string.Empty)
                return short.TryParse(reg_addr, out value);
            return false;
        }

        public static bool TryHexParse(string reg_addr, out ushort value)
        {
            value = 0;
            // Only strings starting with "0x" or "0X" are accepted; "0x1F" gives 31, while "1F" or
            // a bare "0x" returns false.
            if(reg_addr != string.Empty && reg_addr.Length > 1 && reg_addr[0] == '0')
            {
                // if character sequence "0x" or "0X"
                if(reg_addr[1] == 'x' || reg_addr[1] == 'X')
                    return ushort.TryParse(reg_addr.Substring(2), NumberStyles.AllowHexSpecifier, null, out value);
            }
            return false;
        }
    }
    #endregion
}
