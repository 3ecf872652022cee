// Stand-in for a device at the far end of the protocol's link (a V-Switch Quad, a V-Match or its
// C9 board), with no serial port: not the device, just what lets QuavinoProtocol's own code run.
// It answers each telegram from what it was sent or holds; only its identity is given when built.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using DeviceControl;
using DrabeLix;

namespace Stubs
{
    public class DeviceStandIn : ICommunicationInterface
    {
        private const int MaxPieceLength = 32;

        private readonly String ownId;
        private readonly String typeCode;
        private readonly String boardVersion;
        private readonly String bootLoaderVersion;
        private readonly String c9Version;
        private readonly Byte eepromLayoutVersion;

        private readonly Object sync = new Object();
        private readonly Queue<String> answers = new Queue<String>();
        private bool closed;

        private readonly Dictionary<String, Byte[]> registers = new Dictionary<String, Byte[]>();
        private readonly Dictionary<Char, Byte[]> files = new Dictionary<Char, Byte[]>();
        private Byte[] configuration = new Byte[0];
        private List<Byte> writeFile;
        private Char writeName;
        private Byte[] readFile;
        private Int32 readOffset;

        private bool osdOpen;
        private String osdMenu = "";
        private readonly StringBuilder osdKeys = new StringBuilder();

        // ownAddr null: a directly connected device, answering without address prefix
        public DeviceStandIn(QuavinoProtocol.DevCommAddr ownAddr, String typeCode, String boardVersion,
                             String bootLoaderVersion, String c9Version, Byte eepromLayoutVersion)
        {
            this.ownId = ownAddr == null ? null : ownAddr.CommIdBase64;
            this.typeCode = typeCode;
            this.boardVersion = boardVersion;
            this.bootLoaderVersion = bootLoaderVersion;
            this.c9Version = c9Version;
            this.eepromLayoutVersion = eepromLayoutVersion;
        }

        public bool open()
        {
            lock (sync)
            {
                closed = false;
            }
            return true;
        }

        public void close()
        {
            lock (sync)
            {
                closed = true;
                Monitor.PulseAll(sync);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // the single byte 0xA5 switches its keyboard commands to extern
            if (count == 1 && buffer[offset] == (byte)QuavinoProtocol.CmdIds.SwitchExternId)
            {
                lock (sync)
                {
                    Queue("ALLCMDEXTSWITCHED");
                }
            }
        }

        public void WriteLine(String line)
        {
            lock (sync)
            {
                // destination(2) + source(2): answer to the source, from this device
                String prefix = "";
                if (ownId != null && line.Length > 4 && line.StartsWith(ownId))
                {
                    prefix = line.Substring(2, 2) + ownId;
                    line = line.Substring(4);
                }

                String answer = Answer(line);
                if (answer != null)
                {
                    Queue(prefix + answer);
                }
            }
        }

        public String ReadLineConvertBytes(int timeout)
        {
            lock (sync)
            {
                while (answers.Count == 0 && !closed)
                {
                    if (!Monitor.Wait(sync, timeout))
                    {
                        return "";
                    }
                }
                return closed ? "" : answers.Dequeue();
            }
        }

        private void Queue(String line)
        {
            answers.Enqueue(line);
            Monitor.PulseAll(sync);
        }

        private String Answer(String line)
        {
            switch (line)
            {
                // a lone acknowledgement gets no answer
                case "A":
                case "N":
                    return null;
                case "MTDT": return "AMTDT" + typeCode;
                case "MTVV": return "AMTVV" + boardVersion + "/" + bootLoaderVersion;
                case "MTV9": return "AMTV9" + c9Version;
                case "MTEL": return "AMTEL" + HexEncoding.Hex2String(eepromLayoutVersion);
                case ":R":
                    if (files.ContainsKey('T'))
                    {
                        configuration = files['T'];
                    }
                    return "A";
                case ":W":
                    files['T'] = configuration;
                    return "A";
                case ":S":
                    String snapshot = osdOpen ? "open " + osdMenu + " keys " + osdKeys : "closed";
                    files['T'] = Encoding.ASCII.GetBytes(snapshot);
                    return "A";
            }

            if (line.StartsWith("R"))
            {
                return ReadRegister(line.Substring(1));
            }
            if (line.StartsWith("W"))
            {
                return WriteRegister(line.Substring(1));
            }
            if (line.StartsWith("PR"))
            {
                Int32 preset;
                bool known = line.Length > 4 && Int32.TryParse(line.Substring(2, 2), out preset) && preset >= 1 && preset <= 16;
                return known ? "A" : "N";
            }
            if (line.StartsWith("CD"))
            {
                Configure(line.Substring(2));
                return "A";
            }
            if (line.StartsWith("?"))
            {
                return Flash(line.Substring(1));
            }
            return "A";
        }

        private void Configure(String cmd)
        {
            if (cmd == "X")
            {
                osdOpen = false;
            }
            else if (cmd == "RM" || cmd == "RT")
            {
                osdOpen = true;
                osdMenu = cmd.Substring(1);
                osdKeys.Length = 0;
            }
            else if (cmd.StartsWith("K") && osdOpen)
            {
                osdKeys.Append(cmd.Substring(1));
            }
        }

        // "I" + chip_no(2) + chip_id(2) + reg(3) + len(1 digit), or chip_id(2) + reg(3) + len(1 base-64 digit)
        private static Int32 HeaderLength(String header, out Int32 count)
        {
            count = 0;
            if (header.StartsWith("I"))
            {
                return header.Length >= 9 && Int32.TryParse(header.Substring(8, 1), out count) ? 9 : -1;
            }
            if (header.Length < 6)
            {
                return -1;
            }
            try
            {
                count = NumericCoding.decode_base_64(header[5]);
            }
            catch (IndexOutOfRangeException)
            {
                return -1;
            }
            return 6;
        }

        private String ReadRegister(String cmd)
        {
            Int32 count;
            Int32 length = HeaderLength(cmd, out count);
            if (length < 0)
            {
                return "N";
            }

            Byte[] held;
            registers.TryGetValue(cmd.Substring(0, length - 1), out held);
            StringBuilder answer = new StringBuilder("R" + cmd.Substring(0, length));
            for (Int32 i = 0; i < count; i++)
            {
                answer.Append(HexEncoding.Hex2String(held != null && i < held.Length ? held[i] : (Byte)0));
            }
            return answer.ToString();
        }

        private String WriteRegister(String cmd)
        {
            Int32 count;
            Int32 length = HeaderLength(cmd, out count);
            if (length < 0 || cmd.Length - length != 2 * count)
            {
                return "N";
            }

            Byte[] value = new Byte[count];
            for (Int32 i = 0; i < count; i++)
            {
                if (!Byte.TryParse(cmd.Substring(length + 2 * i, 2), NumberStyles.AllowHexSpecifier, null, out value[i]))
                {
                    return "N";
                }
            }
            registers[cmd.Substring(0, length - 1)] = value;
            return "A";
        }

        private String Flash(String cmd)
        {
            if (cmd.StartsWith("WS") && cmd.Length >= 9)
            {
                writeName = cmd[8];
                writeFile = new List<Byte>();
            }
            else if (cmd.StartsWith("WN") && writeFile != null)
            {
                String piece = cmd.Substring(2);
                Byte[] decoded = new Byte[256 * piece.Length];
                Int32 count = RleCompressor.DecodeData(decoded, 0, piece, 0, piece.Length);
                for (Int32 i = 0; i < count; i++)
                {
                    writeFile.Add(decoded[i]);
                }
            }
            else if (cmd == "WE" && writeFile != null)
            {
                files[writeName] = writeFile.ToArray();
                writeFile = null;
            }
            else if (cmd.StartsWith("RS") && cmd.Length == 3)
            {
                // a file it does not hold is refused
                if (!files.TryGetValue(cmd[2], out readFile))
                {
                    return "N";
                }
                readOffset = 0;
                return "A" + readFile.Length.ToString("x6");
            }
            else if (cmd == "RN" && readFile != null && readOffset < readFile.Length)
            {
                String piece;
                readOffset += RleCompressor.EncodeData(out piece, readFile, readOffset, MaxPieceLength);
                return "A" + piece;
            }
            else if (cmd == "X")
            {
                writeFile = null;
                readFile = null;
            }
            return "A";
        }
    }
}
