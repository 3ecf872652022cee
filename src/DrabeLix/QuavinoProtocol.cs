/*
 * Runs a line-based request and answer protocol over one shared communication interface, with any
 * number of instances each bound to its own communication id. A Cmd method builds a telegram with
 * FormatMsg and queues it for the instance's SendProc thread, and the blocking ones then wait in
 * RecvTelegram on the instance's RecvQueue. One static RecvProc thread reads lines from the port
 * and routes each one to an instance's MyRecvQueue, chosen by the first two characters of lines
 * longer than four. That instance's MsgRecvProc thread strips the header, gives the pending
 * command an A, N or U result, runs any registered handler, and otherwise passes the line on to
 * RecvQueue. Start must run before any command, since it opens the port once, starts the threads
 * and registers the receive queue; Stop undoes this and closes the port once no started instance
 * remains.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using DeviceControl;

namespace DrabeLix
{
    public class QuavinoProtocol
    {
        private const int FLASH_FILE_MAX_SEND_LENGTH = 42;
        private const int FLASH_FILE_ANSWER_BUFFER_LENGTH = 32;
        /// <summary>
        /// The RLE-encoded chunk of each 'N' telegram in WriteFlashFile may hold at most this many
        /// characters (32); a longer chunk aborts the whole transfer.
        /// </summary>
        private const int FLASH_FILE_MAX_PAYLOAD = FLASH_FILE_ANSWER_BUFFER_LENGTH;

        /// <summary>
        /// Starting and reset value of sendRetryTimeout, in milliseconds. MsgRecvProc,
        /// WriteFlashFile and ReadOSDSnapshotData use this constant directly, so their waits do not
        /// follow changes to SendRetryTimeout.
        /// </summary>
        private const int DefaultSendRetryTimeout = 1000;

        public static string NewLineStr = "\r\n";
        /// <summary>
        /// AckStr[0] is the result that MsgRecvProc and SendProc compare against; SendLine and
        /// CmdWriteRegister need a reply equal to exactly this one-character string.
        /// </summary>
        public static string AckStr = "A";
        public static string NAckStr = "N";

        /// <summary>
        /// Char forms of the answer codes, compared with the first character of replies and
        /// accepted by IsCmdAck together with 'U'.
        /// </summary>
        private const char ACK = 'A';
        private const char NACK = 'N';

        /// <summary>
        /// Shared by all instances and replaced by each Start: the caller's address with the local
        /// subaddress. RecvProc sends any line that carries no registered id to the queue
        /// registered under this key.
        /// </summary>
        private static DevCommAddr DefaultCommAddress;

        /// <summary>
        /// Static, so every instance reads and writes through the interface passed to the most
        /// recent constructor; RecvProc reads through it as well.
        /// </summary>
        private static ICommunicationInterface ComObj;

        /// <summary>
        /// Set by Start. FormatMsg writes its id after the destination id, and RemoveHeader strips
        /// headers that carry it.
        /// </summary>
        private DevCommAddr OwnCommAddr;

        /// <summary>
        /// Results of CmdGetDeviceType; DeviceUnkown covers any "AMTDT" answer with a suffix not
        /// listed there.
        /// </summary>
        public enum ComDevices { PCConfDev, VSwitchQuadDev, VMatchMainDev, VMatchC9, DeviceUnkown };

        /// <summary>
        /// Each id below SwitchExternId is turned into a text prefix by CmdToStr. SendCommand
        /// writes SwitchExternId, and any higher value, to the port as one raw byte, so the numeric
        /// order of these values matters.
        /// </summary>
        public enum CmdIds
        {
            AckId                       = 0,
            NAckId                      = 1,
            ConfigureDeviceId           = 2,
            ReadRegId                   = 3,
            WriteRegId                  = 4,
            QueryDeviceTypeId           = 5,
            QueryVBoardVersion          = 6,
            QueryC9Version              = 7,
            GetC9PresetsId              = 8,
            ActivatePresetId            = 9,
            SendLineId                  = 10,
            WriteFlashId                = 11,
            ReadFlashId                 = 12,
            EndFlashUpdateId            = 13,
            QueryEepromLayoutVersion    = 14,
            ReadDeviceConfigurationId   = 15,
            WriteDeviceConfigurationId  = 16,
            WriteOSDSnapshotId          = 17,

            /// <summary>
            /// 0xA5 is both the threshold that SendCommand compares against and the byte it writes
            /// to the port for this command.
            /// </summary>
            SwitchExternId              = 0xA5
        }

        // commincation id parameter for addr parameter
        public enum CommIDAddrs
        {
            /// <summary>
            /// NONE and LOCAL share 0, so either one makes FormatMsg omit the address header and
            /// makes RemoveHeader leave telegrams as they are.
            /// </summary>
            COMM_ID_ADDR_NONE           = 0,
            COMM_ID_ADDR_LOCAL          = 0,
            COMM_ID_ADDR_VCS            = 1,
            COMM_ID_ADDR_SETUP          = 3,
            COMM_ID_ADDR_VSQ            = 5,
            COMM_ID_ADDR_VMATCH_CONTROL = 6,
            COMM_ID_ADDR_V_MATCH_MAIN   = 544,
            COMM_ID_ADDR_V_MATCH_C9     = 7,
        }

        // commincation id parameter for subaddr parameter
        public enum CommIDSubaddrs
        {
            /// <summary>
            /// Subaddresses occupy the low two bits of a packed id (see COMM_ID), so only values 0
            /// to 3 fit; several names share a value.
            /// </summary>
            COMM_ID_SUBADDR_LOCAL               = 0,
            COMM_ID_SUBADDR_VCS                 = 0,
            COMM_ID_SUBADDR_VMATCH_CONTROL      = 0,
            COMM_ID_SUBADDR_VSQ_V               = 0,
            COMM_ID_SUBADDR_VSQ_K               = 1,
            COMM_ID_SUBADDR_V_MATCH_BOARD_A     = 0,
            COMM_ID_SUBADDR_V_MATCH_BOARD_B     = 1,
            COMM_ID_SUBADDR_V_MATCH_C9_BOARD_A  = 0,
            COMM_ID_SUBADDR_V_MATCH_C9_BOARD_B  = 1
        }

        // represent a device object which is instantiated after sending a telegram
        private class SendObj
        {
            /// <summary>
            /// Set when the caller wants the next received telegram handed to it. SendProc then
            /// waits on RecvQueue instead of waitEvent, and MsgRecvProc does not treat replies as
            /// this command's answer.
            /// </summary>
            public TelegramHandler handler;
            /// <summary>
            /// The complete telegram text passed to WriteLine, address header included.
            /// </summary>
            public String data;
            /// <summary>
            /// Milliseconds SendProc waits for a telegram, used only for commands with a handler;
            /// other commands wait SendRetryTimeout.
            /// </summary>
            public Int32 timeout;
            /// <summary>
            /// Points at the instance's single waitAnswEvent, so only the command currently in
            /// PendingCmd can use it; SendProc resets it before each attempt and MsgRecvProc sets
            /// it.
            /// </summary>
            public System.Threading.ManualResetEvent waitEvent;
            /// <summary>
            /// Answer code written by MsgRecvProc: A, N or U. It stays '\0' until an answer
            /// arrives, and IsCmdAck rejects that value.
            /// </summary>
            public char CmdResult;
            /// <summary>
            /// False for ACK, NACK and fire-and-forget lines: SendProc writes them once and moves
            /// on without waiting.
            /// </summary>
            public bool AnswerRequired;
        }

        // represent the communication id structure with parameters as type
        public class DevCommAddr
        {
            /// <summary>
            /// Packed id with the address in the upper bits and the subaddress in the low two bits;
            /// only its encoded form is public.
            /// </summary>
            private UInt16 CommId { get; set; }
            /// <summary>
            /// Produced by NumericCoding.encode_base_64_2. It is the key in recvQueueTable and is
            /// compared with two-character slices of telegrams, so routing relies on it being two
            /// characters long.
            /// </summary>
            public string CommIdBase64 { get; set; }
            public CommIDAddrs CommIdAddr;
            public CommIDSubaddrs CommIdSubaddr;
            public string DevCommName;

            // constructor with name, id addr and id subaddr
            public DevCommAddr(string DevCommName, CommIDAddrs CommIdAddr, CommIDSubaddrs CommIdSubaddr)
            {
                this.DevCommName = DevCommName;
                this.CommIdAddr = CommIdAddr;
                this.CommIdSubaddr = CommIdSubaddr;
                // Example: address 5 with subaddress 1 packs to (5 << 2) | 1 = 21.
                this.CommId = COMM_ID((Byte)this.CommIdAddr, (Byte)this.CommIdSubaddr);
                String str;
                NumericCoding.encode_base_64_2(CommId, out str);
                this.CommIdBase64 = str;
            }

            // constructor with name and id addr and id subaddr
            public DevCommAddr(string DevCommName, UInt16 CommId)
            {
                this.DevCommName = DevCommName;
                this.CommId = CommId;
                // Inverse of COMM_ID: id 21 unpacks to address 21 >> 2 = 5 and subaddress 21 & 3 =
                // 1.
                this.CommIdAddr = COMM_ID_ADDR(this.CommId);
                this.CommIdSubaddr = COMM_ID_SUBADDR(this.CommId);
                String str;
                NumericCoding.encode_base_64_2(CommId, out str);
                this.CommIdBase64 = str;
            }

            public UInt16 COMM_ID(Byte addr, Byte subaddr)
            {
                // The subaddress must stay below 4; otherwise its bits overlap the shifted
                // address.
                return (UInt16)((addr << 2) | subaddr);
            }

            public CommIDAddrs COMM_ID_ADDR(UInt16 comm_id)
            {
                return (CommIDAddrs)(comm_id >> 2);
            }

            public CommIDSubaddrs COMM_ID_SUBADDR(UInt16 comm_id)
            {
                return (CommIDSubaddrs)(comm_id & 3);
            }

            public override String ToString()
            {
                return DevCommName + " - " + CommIdBase64;
            }
        }

        // represent the version info structure containing all version parameters
        public struct C9VersionInfo
        {
            /// <summary>
            /// Filled by CmdGetC9VersionInfo from two separate queries.
            /// </summary>
            public String BootLdrVersion;
            public String IOBoardVersion;
            public String C9Version;
        }

        /// <summary>
        /// Per-attempt wait in SendProc; SendCommandAndWaitForAnswer without an explicit timeout
        /// waits twice this. The configuration and snapshot transfers raise it and set it back to
        /// the default afterwards.
        /// </summary>
        public int SendRetryTimeout
        {
            get { return this.sendRetryTimeout; }
            set { this.sendRetryTimeout = value; }
        }

        public void ResetSendRetryTimeout()
        {
            this.sendRetryTimeout = DefaultSendRetryTimeout;
        }

        /// <summary>
        /// Only its address value 0 is used, by RemoveHeader, to tell whether this instance's own
        /// address is non-local.
        /// </summary>
        private DevCommAddr LocalCommAddr = new DevCommAddr("Local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);

        /// <summary>
        /// Number of write attempts per queued command in SendProc; DisableSendRetry lowers it to
        /// 1.
        /// </summary>
        private int SendRetryCount = 2;
        /// <summary>
        /// Holds answers that MsgRecvProc passes on and that callers read through RecvTelegram. It
        /// is separate from MyRecvQueue, which RecvProc fills.
        /// </summary>
        private MsgQueue RecvQueue = new MsgQueue();
        /// <summary>
        /// Maps a telegram prefix of up to three characters to its handler; SearchAndCallHandler
        /// tries the longest prefix first.
        /// </summary>
        private Dictionary<String, TelegramHandler> handlerTable = new Dictionary<string, TelegramHandler>();
        /// <summary>
        /// Destination used by the Cmd methods. It starts as the local address, so telegrams carry
        /// no header until SetDestCommAddr or CmdOpenDeviceOSD changes it.
        /// </summary>
        private DevCommAddr DestCommAddr = new DevCommAddr("Local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);
        /// <summary>
        /// Tells SendProc that SendQueue has new work; Stop also sets it so SendProc leaves its
        /// wait.
        /// </summary>
        private System.Threading.ManualResetEvent SendEvent = new ManualResetEvent(false);
        private System.Threading.ManualResetEvent waitAnswEvent = new System.Threading.ManualResetEvent(false);
        private Queue<SendObj> SendQueue = new Queue<SendObj>();
        /// <summary>
        /// Static map from each started instance's encoded own id to its MyRecvQueue. RecvProc
        /// routes by it, Start refuses an id already present, and Stop removes the entry. Every
        /// access takes its lock.
        /// </summary>
        private static SortedDictionary<String, MsgQueue> recvQueueTable = new SortedDictionary<String, MsgQueue>();
        /// <summary>
        /// bRecvStarted is set by RecvProc once its loop begins and is polled by Start.
        /// bProtocolStarted keeps the port open and RecvProc looping until the last instance stops.
        /// </summary>
        private static bool bRecvStarted = false;
        private static bool bProtocolStarted = false;
        private static System.Threading.Thread RecvTask = null;
        private MsgQueue MyRecvQueue;
        /// <summary>
        /// Static count of started instances; when Stop brings it to zero, the port is closed and
        /// RecvProc ends.
        /// </summary>
        private static int MsgRecvTaskCount = 0;
        private System.Threading.Thread MsgRecvTask;
        private bool bInstanceRunning;
        private System.Threading.Thread SendTask;
        /// <summary>
        /// The command SendProc is currently sending, or null. MsgRecvProc reads it from its own
        /// thread to match answers.
        /// </summary>
        private SendObj PendingCmd;
        private int sendRetryTimeout = DefaultSendRetryTimeout;

        public QuavinoProtocol(ICommunicationInterface ComObj)
        {
            // Only stores the interface; nothing is opened until Start.
            QuavinoProtocol.ComObj = ComObj;
        }

        public bool Start(DevCommAddr SrcCommAddr)
        {
            this.OwnCommAddr = SrcCommAddr;

            // Rebuilt on every Start, even one that later returns false, so RecvProc's fallback
            // queue follows the latest caller's address.
            QuavinoProtocol.DefaultCommAddress = new DevCommAddr(SrcCommAddr.DevCommName, SrcCommAddr.CommIdAddr, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);

            // The port and RecvProc are shared, so only the first Start opens the port and starts
            // the thread. If open fails, nothing else is set up and false is returned.
            if (!bProtocolStarted)
            {
                if (!ComObj.open())
                {
                    return false;
                }

                // comport opened successful
                bProtocolStarted = true;

                RecvTask = new System.Threading.Thread(QuavinoProtocol.RecvProc);
                RecvTask.Start();

                // Polls every 20 ms until RecvProc has entered its loop, so the reader is running
                // before this instance's threads start.
                while (!bRecvStarted)
                {
                    System.Threading.Thread.Sleep(20);
                }
            }

            this.MyRecvQueue = new MsgQueue();
            lock (recvQueueTable)
            {
                // A second Start with an id already in the table returns false. The port and
                // RecvProc stay running in that case, and this instance's threads are not started.
                if (recvQueueTable.ContainsKey(SrcCommAddr.CommIdBase64))
                {
                    return false;
                }
                else
                {
                    recvQueueTable[SrcCommAddr.CommIdBase64] = this.MyRecvQueue;
                }
            }

            // Both instance threads loop while this flag is true; Stop clears it first.
            this.bInstanceRunning = true;

            this.SendTask = new System.Threading.Thread(this.SendProc);
            this.SendTask.Start();

            this.MsgRecvTask = new System.Threading.Thread(this.MsgRecvProc);
            this.MsgRecvTask.Start();
            // Incremented only after both threads have started, so Stop's count matches the
            // running instances.
            QuavinoProtocol.MsgRecvTaskCount++;

            return true;
        }

        public void Stop()
        {
            try
            {
                // close instance threads
                this.bInstanceRunning = false;

                // Wakes SendProc if it is waiting for work, and puts an empty string into
                // RecvQueue so that a SendProc waiting in RecvTelegram for a handler reply returns
                // at once and then sees the cleared flag.
                this.SendEvent.Set();
                this.QueueRecvTelegram("");
                // Each Join waits at most its timeout; Stop continues afterwards whether or not
                // the thread has ended.
                this.SendTask.Join(200);

                // remove the receive queue from hash
                lock (recvQueueTable)
                {
                    if (recvQueueTable.ContainsKey(this.OwnCommAddr.CommIdBase64))
                    {
                        recvQueueTable.Remove(this.OwnCommAddr.CommIdBase64);
                    }
                }

                // check if the message receive thread started
                if (QuavinoProtocol.MsgRecvTaskCount > 0)
                {
                    // stop the message receive thread
                    this.MyRecvQueue.Stop();
                    // Decremented before the join, so the check below sees whether any other
                    // started instance remains.
                    QuavinoProtocol.MsgRecvTaskCount--;

                    if (this.MsgRecvTask.IsAlive)
                    {
                        this.MsgRecvTask.Join(500);
                    }

                    // check if other instances exists and the receive thread runs
                    if (QuavinoProtocol.MsgRecvTaskCount == 0)
                    {
                        // stop the serial communication thread
                        bRecvStarted = false;

                        // Clearing bProtocolStarted ends RecvProc's loop after its current read
                        // returns. The port is closed after the join, so a later Start opens it
                        // again.
                        if (QuavinoProtocol.bProtocolStarted)
                        {
                            QuavinoProtocol.bProtocolStarted = false;

                            if (RecvTask.IsAlive)
                            {
                                RecvTask.Join(300);
                            }

                            ComObj.close();
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // Register Handler Functions
        public bool RegisterTelegramHandler(String MsgHeader, TelegramHandler handler)
        {
            // Allows one handler per header: registering an existing header returns false and
            // keeps the first handler. A handler registered under "" matches every telegram in
            // SearchAndCallHandler.
            bool ret;
            lock (this.handlerTable)
            {
                if (!this.handlerTable.ContainsKey(MsgHeader))
                {
                    this.handlerTable[MsgHeader] = handler;
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        public bool UnregisterTelegramHandler(String MsgHeader, TelegramHandler handler)
        {
            // Removes by header alone; the handler argument is not compared.
            bool ret;
            lock (this.handlerTable)
            {
                if (this.handlerTable.ContainsKey(MsgHeader))
                {
                    this.handlerTable.Remove(MsgHeader);
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        public void DisableSendRetry()
        {
            this.SendRetryCount = 1;
        }

        public void SendAck()
        {
            // Queued with AnswerRequired false, so SendProc writes it once without waiting. With
            // the local destination the telegram is just "A".
            String pTxBuff = FormatMsg(this.DestCommAddr, CmdIds.AckId, "");
            QueueSendTelegram(pTxBuff, 0, null, false);
        }

        public void SendNAck()
        {
            String pTxBuff = FormatMsg(this.DestCommAddr, CmdIds.NAckId, "");
            QueueSendTelegram(pTxBuff, 0, null, false);
        }

        public bool CmdSwitchKBoardExtern()
        {
            String pRxBuff;
            String pDataBuff = "";

            // SwitchExternId is at the raw-byte threshold, so SendCommand writes the single byte
            // 0xA5 straight to the port and skips SendQueue. The reply still has to reach
            // RecvQueue through MsgRecvProc.
            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.SwitchExternId, pDataBuff, out pRxBuff))
            {
                // Only this exact text counts as success; any other reply or a timeout gives
                // false.
                if (pRxBuff == "ALLCMDEXTSWITCHED")
                {
                    return true;
                }
            }

            return false;
        }

        public bool CmdKeyboardEvent(String KeyData, Int32 timeout, TelegramHandler handler)
        {
            // With ConfigureDeviceId's prefix "CD" and the local destination, KeyData "12" becomes
            // the telegram "CDK12".
            String pDataBuff = "K" + KeyData;

            // Without a handler the call blocks until the answer arrives. With a handler it
            // returns after queueing, and SendProc passes the next received telegram to the
            // handler, waiting timeout milliseconds per attempt.
            if (handler == null)
            {
                String pRxBuff;
                return SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ConfigureDeviceId, pDataBuff, out pRxBuff);
            }
            else
            {
                return SendCommand(this.DestCommAddr, CmdIds.ConfigureDeviceId, pDataBuff, timeout, handler, true);
            }
        }

        public bool CmdOpenDeviceOSD(DevCommAddr dest, Boolean bTestOSD, out Int32 heigth, out Int32 width)
        {
            String Cmd;

            if (!bTestOSD)
            {
                Cmd = "RM";
            }
            else
            {
                Cmd = "RT";
            }

            // Changes DestCommAddr for every later Cmd method of this instance, not only for this
            // call.
            this.DestCommAddr = dest;

            if (this.DestCommAddr.CommIdAddr == CommIDAddrs.COMM_ID_ADDR_NONE)
            {
                this.CmdSwitchKBoardExtern();
            }

            this.CmdCloseDeviceOSD();

            heigth = 0;
            width = 0;

            this.SendCommand(this.DestCommAddr, CmdIds.ConfigureDeviceId, Cmd);

            return false;
        }

        public bool CmdCloseDeviceOSD()
        {
            String pRxBuff;
            // Sends "CDX" to the current destination; any reply within the wait counts as success,
            // and its content is not checked.
            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ConfigureDeviceId, "X", out pRxBuff))
            {
                return true;
            }

            return false;
        }

        public bool CmdGetDeviceType(out ComDevices DeviceType, Int32 timeout, bool useLocalAddr)
        {
            String pRxBuff = "";
            Int32 retryCount = 0;

            // Left as VSwitchQuadDev when no usable answer arrives.
            DeviceType = ComDevices.VSwitchQuadDev;

            while (retryCount++ < 1)
            {
                // With useLocalAddr a fresh local address is used, so the query goes out as "MTDT"
                // with no header, whatever DestCommAddr holds.
                if (SendCommandAndWaitForAnswer(useLocalAddr ? (new DevCommAddr("local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL))
                                                            : this.DestCommAddr, CmdIds.QueryDeviceTypeId, "", out pRxBuff))
                {
                    if (pRxBuff.Length > 1)
                    {
                        // The answer must begin with "AMTDT" and the suffix picks the type:
                        // "AMTDTVMA" gives VMatchMainDev. An unknown suffix still returns true,
                        // with DeviceUnkown.
                        if (pRxBuff.StartsWith("AMTDT"))
                        {
                            if (pRxBuff.Equals("AMTDTVSQ"))
                            {
                                DeviceType = ComDevices.VSwitchQuadDev;
                            }
                            else if (pRxBuff.Equals("AMTDTVMA"))
                            {
                                DeviceType = ComDevices.VMatchMainDev;
                            }
                            else if (pRxBuff.Equals("AMTDTVM9"))
                            {
                                DeviceType = ComDevices.VMatchC9;
                            }
                            else
                            {
                                DeviceType = ComDevices.DeviceUnkown;
                            }

                            return true;
                        }
                    }

                    // Reached when the reply has one character or lacks the "AMTDT" prefix; the
                    // method pauses 500 ms and then returns false.
                    Thread.Sleep(500);
                }
            }

            return false;
        }

        public bool CmdGetVBoardVersion(ref String Version, ref String BootLdrVersion, Int32 timeout)
        {
            String pRxBuff = "";
            // Version is cleared first, so a failed query leaves it empty, which
            // DeviceIsQuadXPOrNewer relies on; BootLdrVersion is left unchanged on failure.
            Version = "";

            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.QueryVBoardVersion, "", out pRxBuff))
            {
                if (pRxBuff.Length > 0)
                {
                    // The reply repeats the ack code and the query prefix: "AMTVV1.2/0.9" gives
                    // Version "1.2" and BootLdrVersion "0.9". Any split other than into exactly
                    // two parts fails.
                    String CompareBuff = AckStr + CmdToStr(CmdIds.QueryVBoardVersion);
                    if (pRxBuff.StartsWith(CompareBuff))
                    {
                        pRxBuff = pRxBuff.Substring(CompareBuff.Length);

                        String[] Versions = pRxBuff.Split('/');
                        if (Versions.Length == 2)
                        {
                            Version = Versions[0];
                            BootLdrVersion = Versions[1];
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool CmdGetEepromLayoutVersion(out Byte version, Int32 timeout)
        {
            String pRxBuff = "";
            version = 0;

            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.QueryEepromLayoutVersion, "", out pRxBuff))
            {
                if (pRxBuff.Length > 0)
                {
                    String CompareBuff = AckStr + CmdToStr(CmdIds.QueryEepromLayoutVersion);
                    if (pRxBuff.StartsWith(CompareBuff))
                    {
                        // After "AMTEL" is stripped, HexEncoding.Ascii2Hex parses the rest from
                        // offset 0 into the one-byte version.
                        pRxBuff = pRxBuff.Substring(CompareBuff.Length);

                        version = HexEncoding.Ascii2Hex(pRxBuff.ToCharArray(), 0);
                        return true;
                    }
                }
            }

            return false;
        }


        public bool DeviceIsQuadXPOrNewer()
        {
            ComDevices DeviceType;

            // The type query goes to the local address, whatever DestCommAddr holds; the version
            // query that follows uses DestCommAddr.
            if (this.CmdGetDeviceType(out DeviceType, 2000, true))
            {
                if (DeviceType == ComDevices.VSwitchQuadDev)
                {
                    String Version = "";
                    String OtherVersion = "";

                    CmdGetVBoardVersion(ref Version, ref OtherVersion, 2000);

                    // Only the first character is compared: "4.1" or "5" give true, while "3.9" or
                    // an empty version from a failed query give false.
                    if (Version.Length == 0 || Version[0] < '4')
                    {
                        return false;
                    }

                    return true;
                }                
            }

            return false;
        }

        public bool CmdGetC9Version(ref String Version, Int32 timeout)
        {
            String pRxBuff = "";
            Version = "";

            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.QueryC9Version, "", out pRxBuff))
            {
                if (pRxBuff.Length > 0)
                {
                    // Everything after "AMTV9" becomes Version, so a bare "AMTV9" returns true
                    // with an empty string.
                    String CompareBuff = AckStr + CmdToStr(CmdIds.QueryC9Version);
                    
                    if ( pRxBuff.StartsWith(CompareBuff) )
                    {
                        Version = pRxBuff.Substring(CompareBuff.Length);
                        return true;
                    }
                }
            }

            return false;
        }

        public bool CmdGetC9VersionInfo(ref C9VersionInfo VersionInfo, Int32 timeout)
        {
            // Stops at the first failed query. If the board query succeeds and the C9 query fails,
            // the board fields are already filled and false is returned.
            if (false == this.CmdGetVBoardVersion(ref VersionInfo.IOBoardVersion, ref VersionInfo.BootLdrVersion, timeout))
            {
                return false;
            }

            return this.CmdGetC9Version(ref VersionInfo.C9Version, timeout);
        }

        public bool CmdActivatePreset(Int32 preset, Int32 subPreset)
        {
            // The preset is padded to two digits and the subPreset is not: preset 3 with subPreset
            // 1 gives "031", sent as "PR031" to a local destination.
            String pDataBuff = String.Format("{0:D2}{1:D}", preset, subPreset);
            String pRxBuff = "";

            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ActivatePresetId, pDataBuff, out pRxBuff))
            {
                return false;
            }

            // U and N are the codes SendProc puts into RecvQueue when its attempts end without an
            // ack; any other reply counts as success.
            if (pRxBuff == "U" || pRxBuff == "N")
            {
                return false;
            }

            return true;
        }

        public bool CmdGetC9Presets(String Query)
        {
            String pRxBuff = "";

            // Waits a fixed 8000 ms whatever SendRetryTimeout is. GetC9PresetsId maps to an empty
            // prefix, so Query goes out as given.
            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.GetC9PresetsId, Query, out pRxBuff, 8000))
            {
                return false;
            }

            if (pRxBuff == "U" || pRxBuff == "N")
            {
                return false;
            }

            return true;
        }

        public Boolean SendLine(String line, out String RxStr)
        {
            // SendLineId maps to no prefix, so the line goes out as given, behind the address
            // header if there is one.
            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.SendLineId, line, out RxStr))
            {
                return false;
            }

            if (RxStr != AckStr)
            {
                return false;
            }

            return true;
        }

        public Boolean SendLine(String line)
        {
            // AnswerRequired is false, so the result only shows that the line was queued, and
            // queueing here always succeeds.
            if (!SendCommand(this.DestCommAddr, CmdIds.SendLineId, line, 0, null, false))
            {
                return false;
            }

            return true;
        }

        public bool CmdReadRegister(byte chip_id, Byte chip_no, UInt16 reg_no, Byte len, Byte[] value)
        {
            // The header layout depends on chip_id (see bufferHeader); chip_id is widened to Int16
            // for it.
            String CmdStr = bufferHeader(chip_id, chip_no, reg_no, len);
            String pRxBuff;

            // The reply must carry CmdStr.Length + 1 characters before the hex payload. With the
            // header "I010501a2" (9 characters) and len 2, data starts at index 10 and the reply
            // must be exactly 14 characters long.
            int payload_pos = CmdStr.Length + 1;

            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ReadRegId, CmdStr, out pRxBuff))
            {
                return false;
            }

            // Rejects an empty reply, a value buffer smaller than len, and any reply length other
            // than the prefix plus two hex digits per byte.
            if (pRxBuff.Length == 0 || len > value.Length || pRxBuff.Length != payload_pos + (2 * len))
            {
                return false;
            }

            // Each byte K comes from two hex digits; for chips below 20, bufferIndex stores them
            // into value in reversed order.
            for (sbyte K = 0; K < len; K++)
            {

                if (!tryHexParse(pRxBuff.Substring(payload_pos + 2 * K, 2), out value[bufferIndex(chip_id, len, K)]))
                {
                    return false;
                }
            }

            return true;
        }

        public bool CmdWriteRegister(Int16 chip_id, Byte chip_no, UInt16 reg_no, Byte len, Byte[] value)
        {
            // Value bytes are appended as lowercase two-digit hex, in reversed order for chips
            // below 20, matching the order used by CmdReadRegister.
            String CmdStr = bufferHeader(chip_id, chip_no, reg_no, len);

            for (sbyte K = 0; K < len; K++)
            {
                CmdStr += String.Format("{0:x2}", value[bufferIndex(chip_id, len, K)]);
            }

            String pRxBuff;
            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.WriteRegId, CmdStr, out pRxBuff))
            {
                return false;
            }

            // Only a bare "A" reply counts as success.
            if (pRxBuff == AckStr)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool WriteFlashFile(char name, Byte[] data, ProgressHandler handler, ref bool cancel)
        {

            String CmdStr, pRxBuff, pTxBuff;
            int fileLength = data.Length;

            CmdStr = "S";
            pRxBuff = "  ";
            // The length is sent as three hex-encoded bytes, high byte first: 70000 (0x011170)
            // becomes the bytes 0x01, 0x11 and 0x70. Bits above 24 are dropped.
            CmdStr += HexEncoding.Hex2String((byte)((fileLength & 0x00FF0000) >> 16));
            CmdStr += HexEncoding.Hex2String((byte)((fileLength & 0x0000FF00) >> 8));
            CmdStr += HexEncoding.Hex2String((byte)((fileLength & 0x000000FF)));

            CmdStr += name;


            // Drains leftover telegrams from RecvQueue until one 500 ms wait returns nothing, so
            // an old reply is not read as the answer to the start command.
            while (RecvTelegram(out pRxBuff, 500))
            {
                Thread.Sleep(10);
            }

            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.WriteFlashId, CmdStr, out pRxBuff))
            {
                return false;
            }

            // A first answer that is not an ack is still accepted if the next telegram within
            // DefaultSendRetryTimeout starts with 'A'.
            if (pRxBuff[0] != ACK)
            {
                if (RecvTelegram(out pRxBuff, DefaultSendRetryTimeout) && pRxBuff[0] == ACK)
                {
                    /* continue what interface received last */
                }
                else
                {
                    return false;
                }
            }

            int SndOffs = 0;
            // cancel is a ref flag checked before each chunk, so another thread can stop the loop
            // between chunks; the "E" telegram is still sent afterwards.
            while (SndOffs < fileLength && !cancel)
            {
                // The chunk size is the smaller of encodedBase64Length of the remaining bytes and
                // FLASH_FILE_MAX_PAYLOAD (32).
                int DataLen = Math.Min(NumericCoding.encodedBase64Length(fileLength - SndOffs), FLASH_FILE_MAX_PAYLOAD);
                CmdStr = "N";
                // The return value of EncodeData is added to SndOffs as the number of source bytes
                // consumed; the length of the encoded text is checked separately below.
                int BytesEncoded = RleCompressor.EncodeData(out pTxBuff, data, SndOffs, (UInt32)DataLen);
                SndOffs += BytesEncoded;
                if (pTxBuff.Length > FLASH_FILE_MAX_PAYLOAD)
                {
                    return false;
                }
                CmdStr += pTxBuff;

                // Each chunk is its own request ("?WN..." to a local destination), and its reply
                // must start with 'A' before the next chunk goes out.
                if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.WriteFlashId, CmdStr, out pRxBuff))
                {
                    return false;
                }

                if (pRxBuff[0] != ACK)
                {
                    return false;
                }

                // Progress is reported as the byte offset reached so far.
                if (handler != null)
                {
                    handler(SndOffs);
                }
            }

            // Sent even after a cancel; the result is true only if every byte was consumed.
            CmdStr = "E";
            if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.WriteFlashId, CmdStr, out pRxBuff))
            {
                return false;
            }

            if (pRxBuff[0] != ACK)
            {
                return false;
            }
            return (SndOffs >= (fileLength));
        }

        /// <summary>
        /// Flash download. "S" plus the name is repeated until an answer carries at least 3 hex
        /// bytes of length after its answer code, at most SendRetryCount times. Then "N" is repeated
        /// until the decoded byte count reaches that length.
        /// </summary>
        public bool ReadFlashFile(char name, out Byte[] data, ProgressHandler handler)
        {
            data = null;
            String CmdStr, pRxBuff;

            CmdStr = "S";
            CmdStr += name;

            int fileLength, RecLength;
            int attempts = 0;
            // Leftover telegrams are drained first, as in WriteFlashFile.
            while (RecvTelegram(out pRxBuff, 500))
            {
                Thread.Sleep(10);
            }
            while (true)
            {
                // attempts is compared before each send, so with the default SendRetryCount of 2
                // the start command goes out at most twice.
                if (attempts++ == SendRetryCount || !SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ReadFlashId, CmdStr, out pRxBuff))
                {
                    return false;
                }
                pRxBuff = pRxBuff.Substring(1); // ignore answer code
                // The six characters after the answer code are three hex byte pairs at offsets 0,
                // 2 and 4: "011170" gives 0x011170 = 70000 bytes.
                if (pRxBuff.Length > 1 + 2 + 2)
                {
                    fileLength = HexEncoding.Ascii2Hex(pRxBuff.ToCharArray(), 0) << 16;
                    fileLength |= HexEncoding.Ascii2Hex(pRxBuff.ToCharArray(), 2) << 8;
                    fileLength |= HexEncoding.Ascii2Hex(pRxBuff.ToCharArray(), 4);
                    break;
                }

                //start over if something changes
                Thread.Sleep(100);
            }
            // The whole file buffer is allocated at once from the announced length.
            data = new Byte[fileLength];

            RecLength = 0;
            CmdStr = "N";

            // DecodeData writes into data at RecLength and returns the number of bytes it
            // produced; the loop ends once the announced length is reached.
            while (RecLength < fileLength)
            {
                if (!SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ReadFlashId, CmdStr, out pRxBuff))
                {
                    return false;
                }

                // An empty reply is skipped and "N" is sent again, while a reply that holds only
                // the answer code aborts the read.
                if (pRxBuff.Length > 0)
                {
                    pRxBuff = pRxBuff.Substring(1); // ignore answer code
                    if (pRxBuff.Length > 0)
                    {
                        RecLength += RleCompressor.DecodeData(data, RecLength, pRxBuff, 0, pRxBuff.Length);
                    }
                    else
                    {
                        return false;
                    }

                    if (handler != null)
                    {
                        handler(RecLength);
                    }
                }
            }

            return true;
        }

        public Boolean StopFlashUpdate()
        {
            String pRxBuff;
            // Sends "?X"; any reply counts as success.
            return SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.EndFlashUpdateId, null, out pRxBuff);
        }

        public Boolean WriteConfigurationData(Byte[] data, ProgressHandler handler, ref bool cancel)
        {
            String pRxBuff;
            Boolean result = false;

            // At 3000, each SendProc attempt waits 3 s and each caller waits 6 s. Afterwards it is
            // set to DefaultSendRetryTimeout, not to the value it had before.
            this.SendRetryTimeout = 3000;
            // The 'T' file is written first; only then is ReadDeviceConfigurationId (":R") sent,
            // and its reply must start with 'A'.
            if (this.WriteFlashFile('T', data, handler, ref cancel) && SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.ReadDeviceConfigurationId,
                                        "", out pRxBuff) && (pRxBuff[0] == ACK))
            {
                result = true;
            }
            this.SendRetryTimeout = DefaultSendRetryTimeout;

            return result;
        }

        public Boolean ReadConfigurationData(out Byte[] data, ProgressHandler handler)
        {
            String pRxBuff;
            Boolean result = false;
            data = null;
            
            this.SendRetryTimeout = 3000;
            // WriteDeviceConfigurationId (":W") must be acknowledged before the 'T' file is read
            // back; && stops at the first failing step.
            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.WriteDeviceConfigurationId, "", out pRxBuff) && (pRxBuff[0] == ACK) &&
                ReadFlashFile('T', out data, handler))
            {
                result = true;
            }
            this.SendRetryTimeout = DefaultSendRetryTimeout;

            return result;
        }

        public Boolean ReadOSDSnapshotData(out Byte[] data, ProgressHandler handler, ref bool cancel)
        {
            String pRxBuff;
            Boolean result = false;
            data = null;

            // At 13000, the caller waits 26 s for the snapshot command's answer.
            this.SendRetryTimeout = 13000;
            if (SendCommandAndWaitForAnswer(this.DestCommAddr, CmdIds.WriteOSDSnapshotId, "", out pRxBuff) && (pRxBuff[0] == ACK))
            {
                // Pauses one second after the ack before the 'T' file read begins.
                Thread.Sleep(DefaultSendRetryTimeout);
                if (ReadFlashFile('T', out data, handler))
                {
                    result = true;
                }
            }
            this.SendRetryTimeout = DefaultSendRetryTimeout;

            return result;
        }

        public void SetDestCommAddr(DevCommAddr destAddr)
        {
            // Affects every later Cmd method of this instance.
            this.DestCommAddr = destAddr;
        }

        private Boolean SendCommandAndWaitForAnswer(DevCommAddr destAddr, CmdIds cmdId, String Data, out String RxStr)
        {
            // The default wait is twice sendRetryTimeout, which covers SendProc's default two
            // attempts of sendRetryTimeout each.
            return SendCommandAndWaitForAnswer(destAddr, cmdId, Data, out RxStr, 2 * this.sendRetryTimeout);
        }

        private Boolean SendCommandAndWaitForAnswer(DevCommAddr destAddr, CmdIds cmdId, String Data, out String RxStr, Int32 timeout)
        {
            RxStr = "";

            // SendCommand only queues, so this wait spans all of SendProc's attempts. The answer
            // arrives through MsgRecvProc into RecvQueue, or as the N or U code SendProc puts
            // there after its last attempt.
            if (!SendCommand(destAddr, cmdId, Data))
            {
                return false;
            }

            if (!RecvTelegram(out RxStr, timeout))
            {
                return false;
            }

            return true;
        }

        private bool SendCommand(DevCommAddr destAddr, CmdIds cmdId, String Data)
        {
            // No handler and AnswerRequired true, so SendProc waits for an ack and retries.
            return SendCommand(destAddr, cmdId, Data, 0, null, true);
        }

        private bool SendCommand(DevCommAddr destAddr, CmdIds cmdId, string Data, Int32 timeout, TelegramHandler handler, Boolean AnswerRequired)
        {
            // Ids below SwitchExternId become queued text telegrams. The others are written
            // directly as their byte value, outside SendQueue and without retries.
            if (cmdId < CmdIds.SwitchExternId)
            {
                String pTxBuff = FormatMsg(destAddr, cmdId, Data);

                QueueSendTelegram(pTxBuff, timeout, handler, AnswerRequired);

            }
            else
            {
                /* write single byte commands */
                byte[] pTxBuff = { (byte)cmdId };
                ComObj.Write(pTxBuff, 0, 1);
            }

            return true;
        }

        private Boolean RecvTelegram(out String RxStr, Int32 timeout)
        {
            RxStr = "";

            // Waits on RecvQueue, which MsgRecvProc and SendProc fill, not on MyRecvQueue.
            if (!RecvQueue.Get(timeout, out RxStr))
            {
                LogMsg("Rx: timeout");
                return false;
            }

            return true;
        }

        private Boolean IsMsgCmdAck(String msg)
        {
            // Callers pass non-empty strings (MsgRecvProc checks the length first). A single
            // character must be A, N or U, and a longer reply counts only if it starts with 'A',
            // as "AMTDTVSQ" does.
            if (msg.Length == 1)
            {
                return IsCmdAck(msg[0]);
            }
            else
            {
                if (msg[0] == ACK)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 'U' counts as an answer code alongside A and N; SendProc relies on this when it passes
        /// the final result to RecvQueue.
        /// </summary>
        private Boolean IsCmdAck(char ack)
        {
            switch (ack)
            {
                case ACK:
                case NACK:
                case 'U':
                    return true;
            }

            return false;
        }

        private Boolean SearchAndCallHandler(String msg)
        {
            // Tries prefixes from three characters down to none, so "ABCD" checks "ABC", "AB", "A"
            // and then "", and a handler under "" catches anything else. The handler's return
            // value decides whether MsgRecvProc still forwards the telegram, and an exception
            // counts as false.
            for (int len = msg.Length < 3 ? msg.Length : 3; len >= 0; len--)
            {
                // The lock is held while the handler runs, so registration calls from other
                // threads wait until the handler returns.
                lock (this.handlerTable)
                {
                    if (this.handlerTable.ContainsKey(msg.Substring(0, len)))
                    {
                        TelegramHandler handler = this.handlerTable[msg.Substring(0, len)];
                        try
                        {
                            return handler.Invoke(msg);
                        }
                        catch (Exception) { return false; }
                    }
                }
            }

            return false;
        }

        private void QueueSendTelegram(String msg, Int32 timeout, TelegramHandler handler, Boolean answerRequired)
        {
            // A new SendObj is made for each telegram, so CmdResult starts empty; all of them
            // share the instance's waitAnswEvent.
            SendObj devObj = new SendObj();
            devObj.data = msg;
            devObj.handler = handler;
            devObj.timeout = timeout;
            devObj.AnswerRequired = answerRequired;
            devObj.waitEvent = this.waitAnswEvent;

            // Callers and SendProc use SendQueue from different threads. The event is set after
            // the enqueue, so SendProc finds the item when it wakes.
            lock (SendQueue)
            {
                this.SendQueue.Enqueue(devObj);
            }

            this.SendEvent.Set();
        }

        private void QueueRecvTelegram(String data)
        {
            RecvQueue.Insert(data);
        }

        private static void LogMsg(String msg)
        {
            // logHandler is static: one sink serves all instances and RecvProc.
            if (logHandler != null)
            {
                logHandler(msg);
            }
        }

        private String RemoveHeader(String msg, bool recvMsg)
        {
            // Received telegrams carry this instance's id first, while outgoing ones carry it
            // second, after the destination id, so the check looks at offset 0 or 2.
            int pos = recvMsg ? 0 : 2;

            // Only telegrams longer than four characters with this instance's id in that slot lose
            // their four-character header, and only when the own address is not 0. With own id XY,
            // the incoming "XYZWA" becomes "A".
            if (msg.Length > 4)
            {
                if (this.OwnCommAddr.CommIdAddr != LocalCommAddr.CommIdAddr && msg.Substring(pos, 2).Equals(this.OwnCommAddr.CommIdBase64))
                {
                    msg = msg.Substring(4, msg.Length - 4);
                }
            }

            return msg;
        }

        private String FormatMsg(DevCommAddr destAddr, CmdIds cmdId, String Data)
        {
            String pTxBuff = "";

            // add destination addr 
            if (destAddr.CommIdAddr != CommIDAddrs.COMM_ID_ADDR_NONE)
            {
                pTxBuff = destAddr.CommIdBase64 + this.OwnCommAddr.CommIdBase64;
            }

            // add command
            pTxBuff += CmdToStr(cmdId);

            // add command args
            pTxBuff += Data;
            // With own id XY and destination id ZW, ReadRegId with data "I010501a2" becomes
            // "ZWXYRI010501a2".
            return pTxBuff;
        }

        private Boolean DetectDirectConnectedDevicType()
        {
            String pRxBuff = "";

            if (SendCommandAndWaitForAnswer(new DevCommAddr("local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL),
                CmdIds.QueryDeviceTypeId, "", out pRxBuff) && pRxBuff.Length > 0)
            {
                if (pRxBuff.Equals("AMTDTVSQ") == true)
                {
                }
            }

            return true;
        }

        private String CmdToStr(CmdIds cmdId)
        {
            // GetC9PresetsId, SendLineId and any unlisted id map to "", so their data goes out
            // without a prefix.
            switch (cmdId)
            {
                case CmdIds.AckId: return "A";
                case CmdIds.NAckId: return "N";
                case CmdIds.ConfigureDeviceId: return "CD";
                case CmdIds.ReadRegId: return "R";
                case CmdIds.WriteRegId: return "W";
                case CmdIds.QueryDeviceTypeId: return "MTDT";
                case CmdIds.GetC9PresetsId: return "";
                case CmdIds.SendLineId: return "";
                case CmdIds.ActivatePresetId: return "PR";
                case CmdIds.QueryVBoardVersion: return "MTVV";
                case CmdIds.QueryC9Version: return "MTV9";
                case CmdIds.QueryEepromLayoutVersion: return "MTEL";
                case CmdIds.WriteFlashId: return "?W";
                case CmdIds.ReadFlashId: return "?R";
                case CmdIds.EndFlashUpdateId: return "?X";
                case CmdIds.WriteDeviceConfigurationId: return ":W";
                case CmdIds.ReadDeviceConfigurationId: return ":R";
                case CmdIds.WriteOSDSnapshotId: return ":S";
            }

            return "";
        }

        private Boolean isReverseByteOrder(Int16 chip_id)
        {
            // Chip ids below 20 use the "I" header form and reversed byte order in register
            // buffers.
            if (chip_id >= 20)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private String bufferHeader(Int16 chip_id, Byte chip_no, UInt16 reg_no, Byte len)
        {
            String cmdStr;

            // Chip 25, register 0x1A and len 2 give "25" + "01a" + encode_base_64(2); chip 5 with
            // chip_no 1 gives "I010501a2", with len written in decimal.
            if (!isReverseByteOrder(chip_id))
            {
                cmdStr = String.Format("{0:d2}{1:x3}", chip_id, reg_no) + NumericCoding.encode_base_64(len);
            }
            else
            {
                cmdStr = String.Format("I{0:d2}{1:d2}{2:x3}{3:d1}", chip_no, chip_id, reg_no, len);
            }

            return cmdStr;
        }

        private Boolean tryHexParse(String hex_str, out Byte hex_value)
        {
            Int16 res = 0;
            // Parses only the first two characters as hex: "1f" gives 31, while empty or non-hex
            // text gives false with hex_value 0.
            Boolean ret = !hex_str.Equals(String.Empty) && Int16.TryParse(hex_str.Substring(0, 2),
                System.Globalization.NumberStyles.AllowHexSpecifier, null, out res);
            hex_value = (Byte)res;
            return ret;
        }

        private SByte bufferIndex(Int16 chip_id, Byte len, SByte K)
        {
            // For reversed chips with len 4, K = 0 maps to index 3 and K = 3 maps to index 0;
            // other chips keep K.
            if (!isReverseByteOrder(chip_id))
            {
                return K;
            }
            else
            {
                return (SByte)(len - 1 - K);
            }
        }

        private void MsgRecvProc()
        {
            // Declared outside the loop but set to true for every non-empty message; it becomes
            // false only when the message was taken as a non-ack answer to the pending command.
            Boolean AnswReceived = true;

            while (this.bInstanceRunning)
            {
                String MsgString;

                /* you shall get an answer within 1 second */
                if (this.MyRecvQueue.Get(DefaultSendRetryTimeout, out MsgString))
                {
                    // Strips this instance's header, so answer matching and handlers see only the
                    // command part.
                    MsgString = RemoveHeader(MsgString, true);
                    if (MsgString.Length > 0)
                    {
                        AnswReceived = true;

                        // SendProc may clear PendingCmd at any time, so it is read once
                        SendObj pending = this.PendingCmd;
                        // Answers are matched only for commands without a handler; commands with a
                        // handler get their reply from RecvQueue in SendProc.
                        if (pending != null && pending.handler == null)
                        {
                            String LastCmd = RemoveHeader(pending.data, false);
                            // A reply counts as the answer if it is an A, N or U code, or a
                            // multi-character line starting with 'A'. It also counts if its first
                            // character equals the first character of the command sent, after the
                            // header is removed, if that command is not empty.
                            if (IsMsgCmdAck(MsgString) || (LastCmd.Length > 0 && MsgString[0] == LastCmd[0]))
                            {
                                // A bare code keeps its own value, and any other match counts as
                                // an ack: after "RI010501a2" is sent, a reply starting with 'R'
                                // gives 'A'.
                                if (IsMsgCmdAck(MsgString))
                                {
                                    pending.CmdResult = MsgString[0];
                                }
                                else
                                {
                                    pending.CmdResult = AckStr[0];
                                }

                                // An N or U result keeps the reply out of RecvQueue below, so the
                                // caller does not see it yet; SendProc retries and, after the last
                                // attempt, queues the code itself.
                                if (pending.CmdResult != AckStr[0])
                                {
                                    AnswReceived = false;
                                }

                                // Wakes SendProc's WaitOne. The event is shared, and SendProc
                                // resets it before each attempt, so a set that arrives late does
                                // not carry over.
                                pending.waitEvent.Set();
                            }
                        }

                        // A telegram that a handler accepts is consumed; otherwise it goes to
                        // RecvQueue unless it was a refused answer. Unsolicited telegrams land
                        // there too, and the drain loops in WriteFlashFile and ReadFlashFile clear
                        // such leftovers.
                        if (!this.SearchAndCallHandler(MsgString))
                        {
                            if (AnswReceived)
                            {
                                this.QueueRecvTelegram(MsgString);
                            }
                        }
                    }
                }
            }
        }

        private static void RecvProc()
        {
            // Set first, so Start's wait ends as soon as this thread runs.
            QuavinoProtocol.bRecvStarted = true;

            while (QuavinoProtocol.bProtocolStarted)
            {
                MsgQueue RecvQueue = null;
                String RxStr = ComObj.ReadLineConvertBytes(-1);

                // Empty lines are skipped; lines read while no instance is registered are dropped
                // below.
                if (RxStr.Length == 0)
                {
                    continue;
                }

                if (RxStr.Length > 0)
                {
                    LogMsg("Rx: " + RxStr);
                }

                lock (QuavinoProtocol.recvQueueTable)
                {
                        // check if RecvQueue exists
                    if ( QuavinoProtocol.recvQueueTable.Count == 0 )
                    {
                        continue;
                    }

                    String commIdStr;
                        // check for CommID
                    if (RxStr.Length > 4)
                    {
                        commIdStr = RxStr.Substring(0, 2);
                        if (!QuavinoProtocol.recvQueueTable.ContainsKey(commIdStr))
                        {
                            commIdStr = QuavinoProtocol.DefaultCommAddress.CommIdBase64;
                        }
                    }
                    else
                    {
                        commIdStr = QuavinoProtocol.DefaultCommAddress.CommIdBase64;
                    }

                        // Select RecvQueue by CommID
                    if (QuavinoProtocol.recvQueueTable.ContainsKey(commIdStr))
                    {
                        RecvQueue = QuavinoProtocol.recvQueueTable[commIdStr];
                    }
                    else
                    {
                        foreach (var kvp in QuavinoProtocol.recvQueueTable)
                        {
                            if (kvp.Value != null)
                            {
                                RecvQueue = kvp.Value;
                                break;
                            }
                        }
                    }

                        // Insert recived message into RecvQueue
                    try
                    {
                        // Insert errors are swallowed so the reader thread keeps running.
                        if (RecvQueue != null)
                        {
                            RecvQueue.Insert(RxStr);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        private void SendProc()
        {
            Int32 retryCount;

            while (this.bInstanceRunning)
            {
                // Cleared before each pick, so MsgRecvProc sees null while the queue is empty.
                this.PendingCmd = null;

                lock (SendQueue)
                {
                    if (SendQueue.Count > 0)
                    {
                        this.PendingCmd = SendQueue.Dequeue();
                    }
                    else
                    {
                        this.PendingCmd = null;
                    }
                }

                if (this.PendingCmd != null)
                {
                    // Attempts count against SendRetryCount, so with the default 2 a command is
                    // written at most twice. A failed WriteLine also uses up an attempt, after a
                    // 20 ms pause.
                    retryCount = 0;

                    while (retryCount++ < SendRetryCount)
                    {
                        // Reset before writing, so a set left over from an earlier attempt or
                        // command cannot end this wait early.
                        this.PendingCmd.waitEvent.Reset();

                        try
                        {
                            ComObj.WriteLine(this.PendingCmd.data);
                        }
                        catch (Exception)
                        {
                            LogMsg("Tx: Error in WriteLine()");
                            System.Threading.Thread.Sleep(20);
                            continue;
                        }

                        LogMsg("Tx: " + this.PendingCmd.data);

                        // Commands with a handler wait on RecvQueue with their own timeout and
                        // pass the first telegram to the handler; a timeout leads to another
                        // write.
                        if (this.PendingCmd.handler != null)
                        {
                            String RxStr = "";
                            if (RecvTelegram(out RxStr, this.PendingCmd.timeout))
                            {
                                try
                                {
                                    this.PendingCmd.handler.Invoke(RxStr);
                                }
                                catch (Exception) { }
                                break;
                            }
                            else
                            {
                                LogMsg("Debug: send retry(3)");
                            }
                        }
                        else
                        {
                            // Telegrams that need no answer are written once.
                            if (!this.PendingCmd.AnswerRequired)
                            {
                                break;
                            }

                            // Waits SendRetryTimeout for MsgRecvProc. Only an 'A' result ends the
                            // attempts, while a timeout or an N or U result leads to another
                            // write.
                            if (!this.PendingCmd.waitEvent.WaitOne(SendRetryTimeout, false))
                            {
                                LogMsg("Debug: send retry(1)");
                            }
                            else
                            {
                                if (this.PendingCmd.CmdResult == AckStr[0])
                                {
                                    break;
                                }
                                else
                                {
                                    LogMsg("Debug: send retry(2)");
                                }
                            }
                        }
                    }

                    // When the attempts run out with an N or U result, that code is put into
                    // RecvQueue so the waiting caller gets it instead of timing out. With the
                    // default count, two N answers deliver "N".
                    if (retryCount >= SendRetryCount && IsCmdAck(PendingCmd.CmdResult) && (AckStr[0] != this.PendingCmd.CmdResult))
                    {
                        QueueRecvTelegram(this.PendingCmd.CmdResult.ToString());
                    }
                }
                else
                {
                    // Sleeps until QueueSendTelegram or Stop sets the event. Resetting afterwards
                    // cannot lose work, because the queue is checked again before the next wait.
                    SendEvent.WaitOne();
                    SendEvent.Reset();
                }
            }
        }

        public delegate void LogMsgHandler(String param);

        /// <summary>
        /// Static sink for LogMsg; null turns logging off.
        /// </summary>
        public static LogMsgHandler logHandler = null;

        /// <summary>
        /// Return true to consume the telegram; on false, MsgRecvProc forwards it to RecvQueue.
        /// SendProc ignores the return value.
        /// </summary>
        public delegate bool TelegramHandler(String MsgStr);

        /// <summary>
        /// Receives the byte offset reached so far in a flash transfer.
        /// </summary>
        public delegate void ProgressHandler(int progress);
    }
}
