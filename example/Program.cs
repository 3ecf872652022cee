// Example: what the configuring PC tool does with this library, here over the device stand-in
using System;
using System.IO;
using System.Linq;
using Confdev;
using DrabeLix;
using Stubs;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Exit codes: 2 for wrong usage; 1 when the link does not open, the device does not answer
        /// or the read-back differs; 0 only when flash file 'F' reads back byte for byte as
        /// written.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Example.exe FILE");
                return 2;
            }
            Byte[] file = File.ReadAllBytes(args[0]);

            // a directly connected V-Switch Quad; the PC speaks as the setup address
            DeviceStandIn device = new DeviceStandIn(null, "VSQ", "4.02", "1.7", "9.3", 0x2c);
            QuavinoProtocol protocol = new QuavinoProtocol(device);
            if (!protocol.Start(new QuavinoProtocol.DevCommAddr("Setup", QuavinoProtocol.CommIDAddrs.COMM_ID_ADDR_SETUP,
                                                                 QuavinoProtocol.CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL)))
            {
                Console.WriteLine("the link did not open");
                return 1;
            }

            // Set only after the read-back, and it alone decides the exit code at the end.
            bool equal = false;
            // The finally runs Stop on every path out of the try, including the early return when
            // the device does not answer.
            try
            {
                QuavinoProtocol.ComDevices type;
                String version = "", bootLoader = "";
                Byte layout;
                // The three queries run in order and short-circuit, so the first one that fails
                // skips the rest; each is given 1000 as its timeout.
                if (!protocol.CmdGetDeviceType(out type, 1000, false) || !protocol.CmdGetVBoardVersion(ref version, ref bootLoader, 1000)
                    || !protocol.CmdGetEepromLayoutVersion(out layout, 1000))
                {
                    Console.WriteLine("the device did not answer");
                    return 1;
                }
                Console.WriteLine("device {0}, board {1}, boot loader {2}, EEPROM layout {3}", type, version, bootLoader, layout);

                bool cancel = false;
                // cancel is never set here, so the write is not cancelled; the callback rewrites
                // one console line with the count written so far, since '\r' returns to the line's
                // start.
                protocol.WriteFlashFile('F', file, n => Console.Write("\rflash file F: {0} of {1} bytes written", n, file.Length), ref cancel);
                Console.WriteLine();
                Byte[] back;
                // SequenceEqual runs only when the read succeeded, so back is compared only after
                // a successful read.
                equal = protocol.ReadFlashFile('F', out back, null) && back.SequenceEqual(file);
                Console.WriteLine("read back: {0}", equal ? "equal" : "different");

                // For the input data.bin the XML goes to data.bin.xml.
                String xml = args[0] + ".xml";
                XML_Writer writer = new XML_Writer(xml);
                writer.OpenTag("device");
                writer.WriteStringTag("type", type.ToString());
                writer.WriteStringTag("board_version", version);
                writer.WriteStringTag("boot_loader_version", bootLoader);
                writer.WriteHexTag("eeprom_layout", layout);
                writer.CloseTag("device");
                writer.Close();

                String[] tags = { "device", "type", "board_version", "boot_loader_version", "eeprom_layout" };
                // One delegate per tag name; calls with a null or empty value print nothing, and
                // XmlTests shows the reader calling with null at each opening tag and with "" when
                // a tag holding others closes.
                new XML_Reader().Read(xml, tags.Select(tag => new XML_Reader.Tag_Delegate(tag, value =>
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        Console.WriteLine("read from {0}: {1} = {2}", xml, tag, value);
                    }
                })).ToArray());
            }
            finally
            {
                protocol.Stop();
            }
            return equal ? 0 : 1;
        }
    }
}
