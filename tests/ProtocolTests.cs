using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrabeLix;
using Stubs;
using Xunit;
using DevCommAddr = DrabeLix.QuavinoProtocol.DevCommAddr;
using Addrs = DrabeLix.QuavinoProtocol.CommIDAddrs;
using Subaddrs = DrabeLix.QuavinoProtocol.CommIDSubaddrs;

namespace Tests
{
    // QuavinoProtocol keeps static state (the link, the reader thread): never in parallel
    [Collection("Protocol")]
    public class ProtocolTests : IDisposable
    {
        /// <summary>
        /// The ids a protocol is started with: Setup is the setup address with the local
        /// subaddress, Local the local subaddress with no address.
        /// </summary>
        private static readonly DevCommAddr Setup = new DevCommAddr("Setup", Addrs.COMM_ID_ADDR_SETUP, Subaddrs.COMM_ID_SUBADDR_LOCAL);
        private static readonly DevCommAddr Local = new DevCommAddr("Local", Addrs.COMM_ID_ADDR_NONE, Subaddrs.COMM_ID_SUBADDR_LOCAL);

        /// <summary>
        /// Adding and counting both lock the list, so a handler call from another thread does not
        /// race Logged.
        /// </summary>
        private readonly List<String> log = new List<String>();

        public ProtocolTests()
        {
            QuavinoProtocol.logHandler = msg => { lock (log) { log.Add(msg); } };
        }

        public void Dispose()
        {
            QuavinoProtocol.logHandler = null;
        }

        /// <summary>
        /// Counts exact matches only, so "Tx: A" is not counted for "Tx: AMTDT".
        /// </summary>
        private int Logged(String line)
        {
            lock (log)
            {
                return log.Count(l => l == line);
            }
        }

        /// <summary>
        /// Defaults give a directly connected device of type "VSQ" with board "4.02"; tests vary
        /// only the own address, the type code and the board version.
        /// </summary>
        private static DeviceStandIn Device(DevCommAddr own = null, String type = "VSQ", String board = "4.02")
        {
            return new DeviceStandIn(own, type, board, "1.7", "9.3", 0x2c);
        }

        private static void Run(DeviceStandIn device, DevCommAddr own, Action<QuavinoProtocol> job)
        {
            QuavinoProtocol protocol = new QuavinoProtocol(device);
            Assert.True(protocol.Start(own));
            try
            {
                job(protocol);
            }
            finally
            {
                protocol.Stop();
            }
        }

        [Fact]
        public void SessionStartsOnceAndStops()
        {
            DeviceStandIn device = Device();
            Run(device, Setup, p =>
            {
                Assert.False(new QuavinoProtocol(device).Start(Setup));
                String rx;
                Assert.True(p.SendLine("hello", out rx));
            });
            // stopped: the id and the link are free again
            Run(device, Setup, p => { });
            Assert.Equal(1, Logged("Tx: hello"));
            Assert.Equal(1, Logged("Rx: A"));
        }

        [Fact]
        public void Identification()
        {
            Run(Device(), Setup, p =>
            {
                QuavinoProtocol.ComDevices type;
                Assert.True(p.CmdGetDeviceType(out type, 1000, false));
                Assert.Equal(QuavinoProtocol.ComDevices.VSwitchQuadDev, type);
                String version = "", boot = "";
                Assert.True(p.CmdGetVBoardVersion(ref version, ref boot, 1000));
                Assert.Equal("4.02/1.7", version + "/" + boot);
                QuavinoProtocol.C9VersionInfo info = new QuavinoProtocol.C9VersionInfo();
                Assert.True(p.CmdGetC9VersionInfo(ref info, 1000));
                Assert.Equal("4.02/1.7/9.3", info.IOBoardVersion + "/" + info.BootLdrVersion + "/" + info.C9Version);
                Byte layout;
                Assert.True(p.CmdGetEepromLayoutVersion(out layout, 1000));
                Assert.Equal(0x2c, layout);
                // Board 4.02 counts as Quad XP or newer, while board 3.10 and a "VMA" device do
                // not.
                Assert.True(p.DeviceIsQuadXPOrNewer());
            });
            Run(Device(board: "3.10"), Setup, p => Assert.False(p.DeviceIsQuadXPOrNewer()));
            Run(Device(type: "VMA"), Setup, p =>
            {
                QuavinoProtocol.ComDevices type;
                Assert.True(p.CmdGetDeviceType(out type, 1000, true));
                Assert.Equal(QuavinoProtocol.ComDevices.VMatchMainDev, type);
                Assert.False(p.DeviceIsQuadXPOrNewer());
            });
            // An unknown type code still succeeds but maps to DeviceUnkown.
            Run(Device(type: "XYZ"), Setup, p =>
            {
                QuavinoProtocol.ComDevices type;
                Assert.True(p.CmdGetDeviceType(out type, 1000, true));
                Assert.Equal(QuavinoProtocol.ComDevices.DeviceUnkown, type);
            });
        }

        [Fact]
        public void RegistersWriteAndReadBack()
        {
            Run(Device(), Setup, p =>
            {
                Byte[] value = { 0x12, 0x34, 0x56 };
                Byte[] back = new Byte[3];
                String rx;

                // chip id below 20: bytes on the wire in reversed order
                Assert.True(p.CmdWriteRegister(5, 1, 0x1a, 3, value));
                Assert.True(p.CmdReadRegister(5, 1, 0x1a, 3, back));
                Assert.Equal(value, back);
                // The raw header is "I" + chip no 01 + chip id 05 + reg 01a + length 3; the answer
                // echoes it, then gives 56 34 12, the reverse of value.
                p.SendLine("RI010501a3", out rx);
                Assert.Equal("RI010501a3563412", rx);

                // Chip id 25 takes the short header 25 + 01a + length digit 3, and the bytes come
                // back as 12 34 56, in the order given.
                Assert.True(p.CmdWriteRegister(25, 0, 0x1a, 3, value));
                Assert.True(p.CmdReadRegister(25, 0, 0x1a, 3, back));
                Assert.Equal(value, back);
                p.SendLine("R2501a3", out rx);
                Assert.Equal("R2501a3123456", rx);

                // 64 bytes: the one-digit length wraps to 0 and the device refuses the write
                Assert.False(p.CmdWriteRegister(25, 0, 0x1b, 64, new Byte[64]));
                // Two refusals for one call: the write is sent again after the first N, as the
                // retry test also shows for a refused preset.
                Assert.Equal(2, Logged("Rx: N"));
            });
        }

        [Fact]
        public void FlashFileTransfer()
        {
            // 300 bytes: 0 to 99, then 160 bytes of 0xee as one run, then i % 3 from i = 260,
            // which starts 2, 0, 1.
            Byte[] file = Enumerable.Range(0, 300).Select(i => (Byte)(i < 100 ? i : i < 260 ? 0xee : i % 3)).ToArray();
            Run(Device(), Setup, p =>
            {
                bool cancel = false;
                int progress = 0;
                Assert.True(p.WriteFlashFile('F', file, n => progress = n, ref cancel));
                // The last progress value reported is the full byte count.
                Assert.Equal(file.Length, progress);
                Byte[] back;
                Assert.True(p.ReadFlashFile('F', out back, null));
                Assert.Equal(file, back);

                // a file the device does not hold: refused, not asked for without end
                Task<bool> missing = Task.Run(() => p.ReadFlashFile('Z', out back, null));
                Assert.True(missing.Wait(10000));
                Assert.False(missing.Result);

                // The callback sets cancel through the ref, so the write of 'G' returns false;
                // across the whole test "?X" is logged once.
                Assert.False(p.WriteFlashFile('G', file, n => cancel = true, ref cancel));
                Assert.True(p.StopFlashUpdate());
            });
            Assert.Equal(1, Logged("Tx: ?X"));
        }

        [Fact]
        public void ConfigurationTransfer()
        {
            Byte[] conf = Encoding.ASCII.GetBytes("presets 1-16, input 3, output 1111");
            Run(Device(), Setup, p =>
            {
                bool cancel = false;
                Assert.True(p.WriteConfigurationData(conf, null, ref cancel));
                // the device gives its configuration back, not what file 'T' held last
                Assert.True(p.WriteFlashFile('T', new Byte[] { 1, 2, 3 }, null, ref cancel));
                Byte[] back;
                Assert.True(p.ReadConfigurationData(out back, null));
                Assert.Equal(conf, back);
            });
        }

        [Fact]
        public void OsdRemoteControlAndSnapshot()
        {
            Run(Device(), Setup, p =>
            {
                int height, width;
                p.CmdOpenDeviceOSD(Local, false, out height, out width);
                Assert.True(p.CmdKeyboardEvent("ab", 1000, null));
                ManualResetEvent answered = new ManualResetEvent(false);
                // The answer is awaited through the event, because the callback need not have run
                // before CmdKeyboardEvent returns.
                Assert.True(p.CmdKeyboardEvent("c", 1000, msg => answered.Set()));
                Assert.True(answered.WaitOne(3000));

                Byte[] snapshot;
                bool cancel = false;
                Assert.True(p.ReadOSDSnapshotData(out snapshot, null, ref cancel));
                Assert.Equal("open M keys abc", Encoding.ASCII.GetString(snapshot));
                Assert.True(p.CmdCloseDeviceOSD());
            });
            Assert.Equal(1, Logged("Rx: ALLCMDEXTSWITCHED"));
        }

        [Fact]
        public void PresetsAndLines()
        {
            Run(Device(), Setup, p =>
            {
                Assert.True(p.CmdActivatePreset(3, 1));
                Assert.False(p.CmdActivatePreset(40, 0));
                Assert.True(p.CmdGetC9Presets("LP"));

                // sent in turn: the line with an answer follows those without
                p.SendAck();
                p.SendNAck();
                Assert.True(p.SendLine("bye"));
                String rx;
                Assert.True(p.SendLine("hello", out rx));
                Assert.Equal("A", rx);
            });
            Assert.Equal(1, Logged("Tx: PR031"));
            Assert.Equal(1, Logged("Tx: A"));
            Assert.Equal(1, Logged("Tx: N"));
            Assert.Equal(1, Logged("Tx: bye"));
        }

        [Fact]
        public void AddressedDeviceAndHandlers()
        {
            DevCommAddr quad = new DevCommAddr("Quad", Addrs.COMM_ID_ADDR_VSQ, Subaddrs.COMM_ID_SUBADDR_VSQ_V);
            DevCommAddr vcs = new DevCommAddr("VCS", Addrs.COMM_ID_ADDR_VCS, Subaddrs.COMM_ID_SUBADDR_VCS);
            DeviceStandIn device = Device(quad);
            // the one started last takes unrouted lines: the other gets its answers by its id
            Run(device, vcs, other => Run(device, Setup, p =>
            {
                // From here each of other's lines begins with quad's id then its own, as "Tx:
                // 0k04MTVV" shows; the reply "040k..." carries the same two halves swapped.
                other.SetDestCommAddr(quad);
                String version = "", boot = "";
                Assert.True(other.CmdGetVBoardVersion(ref version, ref boot, 1000));

                p.SetDestCommAddr(quad);
                QuavinoProtocol.ComDevices type;
                Assert.True(p.CmdGetDeviceType(out type, 1000, false));
                Assert.Equal(QuavinoProtocol.ComDevices.VSwitchQuadDev, type);

                List<String> taken = new List<String>();
                ManualResetEvent handled = new ManualResetEvent(false);
                // While registered, the handler gets the "A" answer to "hello"; after
                // unregistering, the next answer goes back to SendLine, so taken keeps one entry.
                QuavinoProtocol.TelegramHandler handler = msg => { taken.Add(msg); handled.Set(); return true; };
                Assert.True(p.RegisterTelegramHandler("A", handler));
                Assert.True(p.SendLine("hello"));
                Assert.True(handled.WaitOne(3000));
                Assert.Equal(new[] { "A" }, taken);
                Assert.True(p.UnregisterTelegramHandler("A", handler));
                String rx;
                Assert.True(p.SendLine("hello", out rx));
                Assert.Single(taken);
            }));
            // the one started last takes p's answer to an empty line, so the line stays pending
            // when a line for p comes that is no acknowledgement
            Run(device, Setup, p => Run(device, vcs, other =>
            {
                // Stays null unless SendLine returns a line.
                String rx = null;
                Thread sender = new Thread(() => p.SendLine("", out rx));
                sender.Start();
                // Polls the log until the empty line has gone out, so other's line is sure to
                // follow it.
                while (Logged("Tx: ") == 0)
                {
                    Thread.Sleep(10);
                }
                other.SendLine(quad.CommIdBase64 + Setup.CommIdBase64 + "R2501a3");
                Assert.True(sender.Join(3000));
                Assert.Equal("R2501a3000000", rx);
            }));
            Assert.Equal(1, Logged("Tx: 0k04MTVV"));
            Assert.Equal(1, Logged("Rx: 040kAMTVV4.02/1.7"));
            Assert.Equal(1, Logged("Tx: 0k0cMTDT"));
        }

        [Fact]
        public void RetriesThenAnswerToCaller()
        {
            Run(Device(), Setup, p =>
            {
                // a lone "A" gets no answer: the wait is twice the retry timeout
                p.SendRetryTimeout = 200;
                Stopwatch watch = Stopwatch.StartNew();
                String rx;
                Assert.False(p.SendLine("A", out rx));
                Assert.InRange(watch.ElapsedMilliseconds, 350, 1500);
                p.ResetSendRetryTimeout();
                Assert.Equal(1000, p.SendRetryTimeout);

                // Preset 41 is refused with N and sent twice; after DisableSendRetry, preset 42
                // goes out once.
                Assert.False(p.CmdActivatePreset(41, 0));
                Assert.Equal(2, Logged("Tx: PR410"));
                p.DisableSendRetry();
                Assert.False(p.CmdActivatePreset(42, 0));
                Assert.Equal(1, Logged("Tx: PR420"));
            });
            Assert.Equal(2, Logged("Tx: A"));
        }
    }
}
