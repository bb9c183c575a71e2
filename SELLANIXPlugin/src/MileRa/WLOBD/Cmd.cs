/*
 * Turns text commands and received bytes into command objects for a device that handles CAN and KL
 * traffic, and drives one background worker that sends them. The string constructor maps a
 * comma-separated command to a command id and a payload, which the nested CANCfg, KLCfg, KLTxMsg
 * or CMDTxCANFrame classes build. The byte[] constructors decode received frames. Run and
 * RunSingle put a command in the shared curCmd and signal newCmd. The worker opens a serial or TCP
 * link, sends each posted command and waits for a parsed reply, while Stop posts a null command
 * and waits on runComplete.
 */
namespace MileRa.WLOBD;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class Cmd : ICmd
{
    public const int MAXRxFrameLen = 4800;

    public const byte CMD_RESET = 0;
    public const byte CMD_OTA_BEGIN = 1;
    public const byte CMD_OTA_WRITE = 2;
    public const byte CMD_OTA_FINISH = 3;
    public const byte CMD_CAN_BEGIN = 4;
    public const byte CMD_CAN_WRITE = 5;
    public const byte CMD_CAN_STOP = 6;
    public const byte CMD_CAN_DATA = 7;
    public const byte CMD_SET_CHNL = 8;
    public const byte CMD_READ_VER = 9;
    public const byte CMD_KL_BEGIN = 10;
    public const byte CMD_KL_SENDRCV = 11;
    public const byte CMD_KL_STOP = 12;
    public const byte CMD_KL_GET_ST = 13;
    public const byte CMD_CAN_WR_BLK = 14;

    public int Len { get; private set; }
    public byte Seq;

    public readonly bool IsValid = true;

    public Cmd(string cmd) : base(0)
    {
        // The first field picks the command, matched case-insensitively. The remaining fields go
        // to the nested builders from index 1, so "cantx,7E0,0,0201" passes id 7E0 (hex), type 0
        // and the hex data field.
        string[] parts = cmd.Split(',');
        switch (parts[0].ToLower())
        {
            case "klinit":
                CmdId = CMD_KL_BEGIN;
                var kcfg = new KLCfg(parts, 1);
                Payload = kcfg.Payload;
                break;
            case "klsendrecv":
            case "klsend":
                CmdId = CMD_KL_SENDRCV;
                var kltx = new KLTxMsg(parts, 1);
                Payload = kltx.Payload;
                break;
            case "klstop":
                CmdId = CMD_KL_STOP;
                Len = 0;
                break;
            case "klgetst":
                CmdId = CMD_KL_GET_ST;
                Len = 0;
                break;
            case "caninit":
                var canCfg = new CANCfg(parts, 1);
                // CANCfg fixes its own id to CMD_CAN_BEGIN, so this assigns that constant.
                CmdId = canCfg.CmdId;
                Payload = canCfg.GetPayloadBytes();
                break;
            case "canstop":
                CmdId = CMD_CAN_STOP;
                Len = 0;
                break;
            case "setchnl":
                CmdId = CMD_SET_CHNL;
                // Byte 0 is always 1 and byte 1 is the channel parsed as hex, so "setchnl,A"
                // yields 01 0A.
                Payload = new byte[2];
                Payload[0] = 1;
                Payload[1] = byte.Parse(parts[1], System.Globalization.NumberStyles.HexNumber);
                break;
            case "cantx":
                CmdId = CMD_CAN_WRITE;
                var canFrame = new CMDTxCANFrame(parts, 1);
                Payload = canFrame.GetPayloadBytes();
                break;
            case "reset":
                CmdId = CMD_RESET;
                break;
            case "readver":
                CmdId = CMD_READ_VER;
                break;
            default:
                // An unknown keyword leaves CmdId and Payload unset, and only IsValid reports it.
                IsValid = false;
                break;
        }

    }

    /// <summary>
    /// Builds a command with no payload. CANCfg and CMDTxCANFrame chain to it to fix their id
    /// before filling their own fields.
    /// </summary>
    public Cmd(byte id): base(0)
    {
        CmdId = id;
        Len = 0;
    }

    /// <summary>
    /// Decodes a received frame laid out as 0x3C, id, sequence, length low byte, length high byte,
    /// Len payload bytes, one byte not checked here, then 0x3E. The smallest frame is 7 bytes with
    /// Len 0.
    /// </summary>
    public Cmd(byte[] raw) : base(0)
    {
        if (raw == null || raw.Length < 7)
        {
            IsValid = false;
            return;
        }
        byte sof = raw[0];
        if (sof != 0x3c)
        {
            IsValid = false;
            return;
        }

        CmdId = raw[1];
        Seq = raw[2];
        Len = raw[3];
        Len += raw[4] * 256;
        // Len 2 needs at least 9 bytes and puts the 0x3E end marker at index 8. Shorter input is
        // rejected before any payload is copied.
        if (Len + 7 > raw.Length)
        {
            IsValid = false;
            return;
        }
        if (Len > 0)
        {
            Payload = new byte[Len];
            for (int i = 0; i < Len; i++)
                Payload[i] = raw[i + 5];
        }
        // Once the start and length checks pass, validity depends only on the end marker, and the
        // byte at Len + 5 is not examined.
        IsValid = (raw[Len + 6] == 0x3E);
    }
    protected override byte[] GetPayloadBytes()
    {
        return Payload;
    }

    /// <summary>
    /// Replaces the payload with a new array holding the first l bytes of dd and keeps Len in step
    /// with it.
    /// </summary>
    internal void CopyPayload(byte[] dd, int l)
    {
        Payload = new byte[l];
        for (int i = 0; i < l; i++) Payload[i] = dd[i];
        Len = l;
    }

    /// <summary>
    /// Filter setup for CMD_CAN_BEGIN, serialized as Baud and Dual through HexLib's U16LE helper,
    /// then Code and Mask through its U32LE helper.
    /// </summary>
    public class CANCfg : Cmd
    {
        public uint Baud = 500;
        public uint Dual;
        public uint Code;
        public uint Mask;

        public CANCfg(string[] parts, int idx) : base(CMD_CAN_BEGIN)
        {
            int rem = parts.Length - idx;
            // With no fields after "caninit", the members keep their defaults: Baud 500, Dual,
            // Code and Mask 0.
            if (rem < 1) return;
            Baud = uint.Parse(parts[idx]);
            // One to three fields set only the baud, and the filter gets Code 0 and an all-ones
            // Mask.
            if (rem < 4)
            {
                Dual = 0; Mask = 0xFFFFFFFF; Code = 0;
            }
            else
            {
                Dual = uint.Parse(parts[idx + 1]);
                // Code and Mask are given in hex and shifted up three bits, so 7E8 becomes 0x3F40.
                Code = uint.Parse(parts[idx + 2], System.Globalization.NumberStyles.HexNumber) << 3;
                Mask = uint.Parse(parts[idx + 3], System.Globalization.NumberStyles.HexNumber) << 3;
            }
        }

        public CANCfg(uint ecuId, uint devId, uint baud) : base(CMD_CAN_BEGIN)
        {
            Baud = baud;
            Dual = 0;
            // Ids up to 0x7FF are placed at bit 21 with the low 21 Mask bits set, while larger ids
            // go at bit 3. For ecuId 0x7E8 and devId 0x7E0 this gives Code 0xFD000000 and Mask
            // 0x01000000 | 0x1FFFFF = 0x011FFFFF, so only the id bit that differs is set in Mask.
            if (ecuId <= 0x7ff)
            {
                Code = (ecuId | devId) << 21;
                Mask = (ecuId ^ devId) << 21;
                Mask |= 0x1fffff;
            }
            else
            {
                Code = (ecuId | devId) << 3;
                Mask = (ecuId ^ devId) << 3;
            }
        }
        public CANCfg(uint ecuId, uint devId, uint baud, string filterMask): base(CMD_CAN_BEGIN)
        {
            Baud = baud;
            Dual = 0;
            // A non-empty filterMask of three hex fields split on ',' or ';' (Dual, Code, Mask) is
            // used unshifted. ecuId and devId are then ignored.
            if (!string.IsNullOrWhiteSpace(filterMask))
            {
                string[] fields = filterMask.Split(new char[] { ',', ';'});
                Dual = uint.Parse(fields[0], System.Globalization.NumberStyles.HexNumber);
                Code = uint.Parse(fields[1], System.Globalization.NumberStyles.HexNumber);
                Mask = uint.Parse(fields[2], System.Globalization.NumberStyles.HexNumber);
            }
            else if (ecuId <= 0x7ff)
            {
                Code = (ecuId | devId) << 21;
                Mask = (ecuId ^ devId) << 21;
                Mask |= 0x1fffff;
            }
            else
            {
                Code = (ecuId | devId) << 3;
                Mask = (ecuId ^ devId) << 3;
            }
        }

        /// <summary>
        /// Rebuilds Payload from the current fields on each call, so changes made after
        /// construction are picked up.
        /// </summary>
        protected override byte[] GetPayloadBytes()
        {
            List<byte> ls = new List<byte>();
            ls.AddRange(HexLib.GetBytesU16LE(Baud));
            ls.AddRange(HexLib.GetBytesU16LE(Dual));
            ls.AddRange(HexLib.GetBytesU32LE(Code));
            ls.AddRange(HexLib.GetBytesU32LE(Mask));
            Payload = ls.ToArray();
            return Payload;
        }
    }

    /// <summary>
    /// Setup payload for CMD_KL_BEGIN: Prot and Baud as 16-bit values followed by the whole payload
    /// of the embedded KLTxMsg.
    /// </summary>
    public class KLCfg : ICmd
    {
        public ushort Prot;
        public ushort Baud;
        public KLTxMsg TxMsg;

        public KLCfg(ushort prot, ushort baud, byte txId, byte rxId, byte hdrMask, string frame) : base(CMD_KL_BEGIN)
        {
            Prot = prot;
            Baud = baud;
            TxMsg = new KLTxMsg(txId, rxId, hdrMask, frame);
        }
        public KLCfg(string[] parts, int idx) : base(CMD_KL_BEGIN)
        {
            int rem = parts.Length - idx;
            // Fewer than four fields fall back to Prot 1, Baud 0x28B0 and an empty message. With
            // four or five fields, KLTxMsg sees fewer than four fields from idx + 2 and also stays
            // empty, so a message needs six fields.
            if (rem < 4)
            {
                Baud = 0x28B0;
                Prot = 1;
                TxMsg = new KLTxMsg(null, 0);
            }
            else
            {
                Prot = ushort.Parse(parts[idx]);
                Baud = ushort.Parse(parts[idx + 1]);
                TxMsg = new KLTxMsg(parts, idx + 2);
            }
            // Fills Payload here because the Cmd string constructor reads kcfg.Payload right after
            // construction.
            GetPayloadBytes();
        }

        protected override byte[] GetPayloadBytes()
        {
            List<byte> ls = new List<byte>();
            ls.AddRange(HexLib.GetBytesU16LE(Prot));
            ls.AddRange(HexLib.GetBytesU16LE(Baud));
            ls.AddRange(TxMsg.Payload);
            Payload = ls.ToArray();
            return Payload;
        }
    }
    /// <summary>
    /// Send/receive payload: MinRxLen, RxWait_ms, RxComplete_ms and TxDataLen as 16-bit values,
    /// then TxData when present.
    /// </summary>
    public class KLTxMsg : ICmd
    {
        public ushort MinRxLen = 00;
        public ushort RxWait_ms = 0;
        public ushort RxComplete_ms = 0;
        public ushort TxDataLen = 0;
        public byte[] TxData = null;
        public KLTxMsg(byte txId, byte rxId, byte hdrMask, string frame) : this(txId, rxId, hdrMask, HexLib.GetHexBytes(frame)) { }
        /// <summary>
        /// Wraps bb as a header byte (hdrMask plus data length, wrapped to a byte), txId, rxId, the
        /// data and a trailing checksum. For example, hdrMask 0x80 with 2 data bytes gives header
        /// 0x82 and a 6-byte TxData.
        /// </summary>
        public KLTxMsg(byte txId, byte rxId, byte hdrMask, byte[] bb) : base(CMD_KL_SENDRCV)
        {
            TxData = new byte[bb.Length + 4];
            TxData[0] = (byte)(hdrMask + bb.Length);
            TxData[1] = txId;
            TxData[2] = rxId;
            for (int i = 0; i < bb.Length; i++) TxData[3 + i] = bb[i];
            // The checksum slot is zeroed before the whole array is passed to ICmd.GetCS, so that
            // slot holds 0 during the calculation.
            TxData[3 + bb.Length] = 0;

            TxData[3 + bb.Length] = ICmd.GetCS(TxData);
            TxDataLen = (ushort)TxData.Length;
            GetPayloadBytes();

        }

        public KLTxMsg(string[] parts, int idx) : base(CMD_KL_SENDRCV)
        {
            // Null parts or fewer than four fields still produce a payload: four zero fields and
            // no data.
            if (parts == null) { GetPayloadBytes(); return; }

            int rem = parts.Length - idx;
            if (rem < 4) { GetPayloadBytes(); return; }

            MinRxLen = ushort.Parse(parts[idx]);
            RxWait_ms = ushort.Parse(parts[idx + 1]);
            RxComplete_ms = ushort.Parse(parts[idx + 2]);
            // The fourth field holds the bytes to send in hex. TxDataLen stays 0 if HexLib returns
            // null.
            TxData = HexLib.GetHexBytes(parts[idx + 3]);
            if(TxData != null) TxDataLen = (ushort)TxData.Length;
            GetPayloadBytes();
        }

        protected override byte[] GetPayloadBytes()
        {
            List<byte> ls = new List<byte>();
            ls.AddRange(HexLib.GetBytesU16LE(MinRxLen));
            ls.AddRange(HexLib.GetBytesU16LE(RxWait_ms));
            ls.AddRange(HexLib.GetBytesU16LE(RxComplete_ms));
            ls.AddRange(HexLib.GetBytesU16LE(TxDataLen));
            if (TxData != null) ls.AddRange(TxData);
            Payload = ls.ToArray();
            return Payload;
        }
    }

    /// <summary>
    /// A CAN frame held as type, id and data. Outgoing frames use CMD_CAN_WRITE or CMD_CAN_WR_BLK,
    /// and received ones use CMD_CAN_DATA, with multi-frame replies assembled through AddFrame.
    /// </summary>
    public class CMDTxCANFrame : Cmd
    {
        public uint id;
        public uint type;
        public readonly bool MultiRx;
        public readonly int MultiRxLen;
        public enum AddFrameRes
        {
            Complete,
            Pending,
            Invalid,
            InvalidId,
            InvalidIdx,
            InvalidLen,
        };
        /// <summary>
        /// MultiRxIdx counts the bytes already stored in Payload. MultiRxNxt is the first byte the
        /// next continuation frame must carry.
        /// </summary>
        int MultiRxIdx;
        int MultiRxNxt;
        /// <summary>
        /// Requests of up to 8 bytes go as one frame. Longer ones, up to 4096 bytes, are cut into
        /// 8-byte frames and concatenated, and rxId is merged into type at bit 3.
        /// </summary>
        public CMDTxCANFrame(uint txId, uint rxId, uint type, byte[] req) : base(CMD_CAN_WR_BLK)
        {
            id = txId;
            this.type = type;
            if (req.Length <= 8)
            {
                this.type |= (rxId << 3);
                Payload = req;
            }
            else
            {
                if (req.Length > 4096) throw new System.InvalidOperationException("req Len (" + req.Length.ToString() + ") more that allowed limit");
                List<byte> frames = new List<byte>();
                this.type |= (rxId << 3);
                Payload = new byte[8];
                // The first frame starts with 0x10 plus bits 8–11 of req.Length - 1 and carries
                // req[0..6].
                Payload[0] = (byte)(0x10 + (((req.Length - 1) >> 8) & 0x0f));
                Array.Copy(req, 0, Payload, 1, 7);
                frames.AddRange(Payload);
                int nxt = 7;
                while (nxt < req.Length)
                {
                    // Each following frame starts with 0x20 plus the low nibble of nxt / 7 and
                    // holds up to 7 bytes, zero-padded. A 20-byte req gives 0x10 with bytes 0–6,
                    // 0x21 with 7–13, and 0x22 with 14–19 plus one zero, 24 bytes in all.
                    int len1 = (req.Length - nxt) > 7 ? 8 : (req.Length - nxt) + 1;
                    byte[] buff = new byte[8];
                    buff[0] = (byte)(0x20 + ((nxt / 7) & 0x0f));
                    for (int i = 1; i < len1; i++) buff[i] = req[nxt++];
                    frames.AddRange(buff);
                }
                Payload = frames.ToArray();
            }
        }

        /// <summary>
        /// Appends a continuation frame to a multi-frame reply started by the byte[] constructor.
        /// The id must match and the first byte must equal MultiRxNxt. A frame shorter than 8 bytes
        /// is refused if it cannot finish the reply.
        /// </summary>
        public AddFrameRes AddFrame(CMDTxCANFrame f)
        {
            if (!(f.id == id)) return AddFrameRes.InvalidId;
            if (f.Payload.Length != 8 && f.Payload.Length - 1 < (MultiRxLen - MultiRxIdx)) return AddFrameRes.InvalidLen;
            byte idx = f.Payload[0];
            if (idx != MultiRxNxt) return AddFrameRes.InvalidIdx;
            // The expected index runs 0x21 to 0x2F and then wraps to 0x20.
            MultiRxNxt = ((MultiRxNxt + 1) & 0xf) | 0x20;
            for (int i = 1; i < f.Payload.Length && MultiRxIdx < MultiRxLen; i++) Payload[MultiRxIdx++] = f.Payload[i];
            // For example, a 22-byte reply holds 8 bytes after the first frame. Frame 0x21 adds 7
            // (15 bytes) and 0x22 adds 7 (22 bytes), which returns Complete.
            return MultiRxIdx < MultiRxLen ? AddFrameRes.Pending : AddFrameRes.Complete;
        }

        /// <summary>
        /// Applies the same checks to a raw received buffer laid out as in the byte[] constructor,
        /// with the record at offset 0. Type is overwritten before the id is checked.
        /// </summary>
        public AddFrameRes AddFrame(byte[] b)
        {
            int i = 5;
            type = HexLib.ParseU32LE(b, i);
            i += 4;
            uint tid = HexLib.ParseU32LE(b, i);
            i += 4;
            int len = b[i++];
            if (tid != id) return AddFrameRes.InvalidId;
            if (len != 8 && len - 1 < (MultiRxLen - MultiRxIdx)) return AddFrameRes.InvalidLen;
            byte idx = b[i++];
            if (idx != MultiRxNxt) return AddFrameRes.InvalidIdx;
            MultiRxNxt = ((MultiRxNxt + 1) & 0xf) | 0x20;
            for (int j = 1; j < len &&  MultiRxIdx < MultiRxLen && i < b.Length; j++) Payload[MultiRxIdx++] = b[i++];
            return MultiRxIdx < MultiRxLen ? AddFrameRes.Pending : AddFrameRes.Complete;
        }

        public CMDTxCANFrame(string[] parts, int idx) : base(CMD_CAN_WRITE)
        {
            int rem = parts.Length - idx;
            if (rem < 3) return;
            id = uint.Parse(parts[idx], System.Globalization.NumberStyles.HexNumber);
            type = uint.Parse(parts[idx + 1]);
            Payload = HexLib.GetHexBytes(parts[idx + 2]);
        }

        /// <summary>
        /// Decodes a received CAN record: type and id as 32-bit values from st + 5, then a length
        /// byte clipped to the bytes left, then the data.
        /// </summary>
        public CMDTxCANFrame(byte[] b, int st):base(CMD_CAN_DATA)
        {
            int idx = st + 5;
            type = HexLib.ParseU32LE(b, idx);
            idx += 4;
            id = HexLib.ParseU32LE(b, idx);
            idx += 4;
            int len = b[idx++];
            if (len > b.Length - idx) len = b.Length - idx;
            // An empty record leaves Payload null, and a single byte is copied as is.
            if (len == 0)
            {
                Payload = null;
                    return;
            }

            if (len < 2)
            {
                Payload = new byte[len];
                for (int i = 0; i < len; i++) Payload[i] = b[idx++];
            }
            else
            {
                byte op = b[idx++];
                byte nxt = b[idx++];
                // A first byte with high nibble 0x10 starts a multi-frame reply. The buffer is
                // sized to the 12-bit count from op and nxt plus those two header bytes, so op
                // 0x10 with nxt 0x14 gives 22 bytes: 8 stored now and 14 left for AddFrame.
                if ((op & 0xf0) == 0x10)
                {
                    MultiRx = true;
                    MultiRxLen = (op & 0xf) * 0x100;
                    MultiRxLen += nxt;
                    MultiRxLen += 2;
                    Payload = new byte[MultiRxLen];
                    MultiRxNxt = 0x21;
                    if (len > MultiRxLen) len = MultiRxLen;
                    MultiRxIdx = len;
                }
                else
                {
                    Payload = new byte[len];
                }
                Payload[0] = op;
                Payload[1] = nxt;
                for (int i = 2; i < len; i++) Payload[i] = b[idx++];
            }
        }

        protected override byte[] GetPayloadBytes()
        {
            List<byte> ls = new List<byte>();
            ls.AddRange(HexLib.GetBytesU32LE(type));
            ls.AddRange(HexLib.GetBytesU32LE(id));
            // Writes type, id and a length byte capped at 8, then the whole payload, padding with
            // zeros only below 8 bytes. A 24-byte multi-frame payload goes out with length byte 8
            // and no padding.
            int len = Payload.Length > 8 ? 8 : Payload.Length;
            ls.Add((byte)len);
            ls.AddRange(Payload);
            for (int i = len; i < 8; i++) ls.Add(0);
            return ls.ToArray();
        }

        public override string ToString()
        {
            return id.ToString("X8") + ": " + HexLib.GetHexString(Payload);
        }
    }
    /// <summary>
    /// IsRunning and stopped are shared between callers and the worker thread. newCmd hands over
    /// curCmd, and runComplete tells Stop that the worker has left its loop.
    /// </summary>
    public static bool IsRunning;
    static bool stopped;

    static AutoResetEvent newCmd = new AutoResetEvent(false);
    static AutoResetEvent runComplete = new AutoResetEvent(false);
    static ICOMM comm = null;
    private static Cmd curCmd = null;
    private static Action<string, int> _logCB = null;

    /// <summary>
    /// On a new thread, Stop first ends any running worker and leaves stopped true, then the
    /// command is posted and the loop runs on this thread. Because stopped stays true, the inner
    /// loop sends at most this one command and exits.
    /// </summary>
    public static void RunSingle(Cmd cmd, Action<string, int> logCB = null)
    {
        var thRun = new Thread(() =>
        {
            Stop();
            curCmd = cmd;
            newCmd.Set();
            _logCB = logCB;
            Run();
        })
        {
            Name = "RunSingle"
        };
        thRun.Start();
    }
    /// <summary>
    /// Sets stopped and, if a worker is running, posts a null command to release its wait. It then
    /// waits up to 5 s for runComplete.
    /// </summary>
    public static void Stop()
    {
        stopped = true;
        if(IsRunning)
        {
            curCmd = null;
            newCmd.Set();
            runComplete.WaitOne(5000);
        }
    }
    /// <summary>
    /// Hands cmd to a running worker. Otherwise it starts a new worker that clears stopped and
    /// keeps sending posted commands until Stop.
    /// </summary>
    public static void Run(Cmd cmd, Action<string, int> logCB = null)
    {
        _logCB = logCB;

        curCmd = cmd;
        newCmd.Set();
        if (IsRunning) return;
        var thRun = new Thread(() =>
        {
            stopped = false;
            Run();


        })
        {
            Name = "Run"
        };
        thRun.Start();
    }
    static void Run()
    {
        IsRunning = true;
        // Resetting here drops any old completion signal, so a later Stop waits for this run to
        // finish.
        runComplete.Reset();
        var ev = new AutoResetEvent(false);
        byte[] rxData = null;
        string[] opts = Environment.GetCommandLineArgs();
        // The first command-line argument, or else the WLAddr setting, picks the link. A value
        // starting with "COM" opens a serial port, and anything else opens a TCP connection using
        // the WLPort setting.
        string devPort = opts.Length > 1 ? opts[1] : SettingsManager.Default.GetSetting("WLAddr", "192.168.32.1");
        if (devPort.StartsWith("COM"))
        {
            comm = new SerComm(devPort);
        }
        else
        {
            comm = new TCPComm(devPort, SettingsManager.Default.GetSetting("WLPort", "800,300"));
        }
        // Each received buffer is parsed into responses. Each one is logged, as raw hex when
        // invalid, and sets ev to release the send loop.
        comm.OnData = delegate (byte[] d, int l)
        {
            rxData = d;
            CmdRes[] cd = CmdRes.Parse(rxData, 0);
            foreach (var res in cd)
            {
                if (!res.IsValid)
                    _logCB?.Invoke(HexLib.GetHexString(rxData), -1);
                else
                    _logCB?.Invoke(res.ToString(), -1);

                ev.Set();
            }
			return null;
        };
        comm.OnLog = delegate (string s) {
            _logCB?.Invoke(s, -1);
        };
        comm.Start(false);
        do
        {
            _logCB?.Invoke("Waiting for Device", -1);
            // The device must signal StartFlag within 5 s on each outer pass, or the worker ends.
            if (!comm.StartFlag.WaitOne(5000))
            {
                _logCB?.Invoke("Time out1", -1);
                break;
            }
            _logCB?.Invoke("Cmd Begin", 0);
            do
            {
                try
                {
                    // Waits with no timeout for the next posted command. A null command from Stop
                    // ends the inner loop.
                    newCmd.WaitOne();
                    if (curCmd == null) break;
                    // ev is cleared before sending so that data received earlier does not end the
                    // 6 s wait. A timeout or exception leaves the inner loop, and unless stopped,
                    // the worker waits for the device again.
                    ev.Reset();
                    comm.Send(curCmd.GetCmdBytes(0), 5000);
                    if (!ev.WaitOne(6000))
                    {
                        _logCB?.Invoke("Time out2", -1);
                        break;
                    }
                }
                catch(Exception e)
                {
                    _logCB?.Invoke(e.Message, -1);
                    break;
                }
            } while (!stopped);
        } while (!stopped);
        // Closing the link and setting runComplete last lets Stop return only after the worker is
        // done.
        comm.Stop();
        _logCB?.Invoke("Cmd End", -1);
        IsRunning = false;
        runComplete.Set();
    }
}
