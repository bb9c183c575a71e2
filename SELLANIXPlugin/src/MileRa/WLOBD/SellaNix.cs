/*
 * Drives a diagnostic adapter found through ICOMM as one shared IHwLayer. Begin starts a thread
 * that keeps calling _begin until a device is found and its K-Line or CAN configuration is
 * accepted; _begin also stores the matching config and request functions in ECUConfig and
 * GetECUResponseAsync. GetECUResponse runs one request at a time on a worker thread, retrying and
 * reconfiguring as needed. Replies arrive in comm.RxQ with comm.RxWait as the signal, and code
 * that touches RxQ locks comm. In multi-ECU CAN mode, frames for other IDs are moved to AsyncMsgs,
 * which PollAsyncRecv drains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

using galvovik;

namespace MileRa.WLOBD
{
    public class SellaNix : IHwLayer
    {
        #region Singleton
        static SellaNix inst;

        /// <summary>
        /// Creates the single instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static IHwLayer GetInst()
        {
            if (inst == null)
                inst = new SellaNix();

            return inst;
        }
        #endregion

        /// <summary>
        /// True only while ICOMM.GetComm is searching. Stop then waits on scanningFlag, which
        /// _begin sets when the search ends, so the link is not stopped mid-scan.
        /// </summary>
        private bool scanning = false;
        private AutoResetEvent scanningFlag = new AutoResetEvent(false);

        /// <summary>
        /// Milliseconds since the last request was handed to the adapter; lastTs is updated after
        /// each Run in the request functions.
        /// </summary>
        public override int LastSent_ms => 
            (int)(DateTime.Now - lastTs).TotalMilliseconds;

        ICOMM comm = null;
        HWConfig cfg;

        /// <summary>
        /// CAN frame flag passed with every request: 1 when ECUId exceeds 0x7FF, the largest 11-bit
        /// identifier, and 0 otherwise. For example, 0x18DA10F1 gives 1 and 0x7E0 gives 0; K-Line
        /// always uses 0.
        /// </summary>
        int _flag = 0;
        bool running = false;
        /// <summary>
        /// True whenever FilterMask is not blank. CAN frames whose ID differs from the request's
        /// RxID are then kept for PollAsyncRecv instead of being dropped.
        /// </summary>
        bool multiECUMode = false;

        delegate ECUResponse GetECUResponseAsyncFn(ECURequest rq);

        GetECUResponseAsyncFn GetECUResponseAsync;

        // KL
        byte klHdrMask = 0xC0;

        // CAN
        List<CmdResRxCAN> AsyncMsgs = new List<CmdResRxCAN>();

        /// <summary>
        /// Set by _begin to KLConfig or CANConfig. It returns true when the adapter accepts the
        /// configuration and is called again after a NAK or an ECU disconnect.
        /// </summary>
        Func<bool> ECUConfig;

        /// <summary>
        /// Sends CAN frame, fmt: [flag: "N" or other],[ID as hex],[ignored],[payload as hex]
        /// </summary>
        public override bool SendRawFrame(string s)
        {
            if (comm == null)
                return false;

            string[] sa = s.Split(',');

            // Only the exact text "N" yields flag 0; anything else yields 1. "N,7E0,x,0210" sends
            // ID 0x7E0 with payload 02 10, and the third field is never read.
            int flag = sa[0] == "N" ? 0 : 1;
            int id = int.Parse(sa[1], NumberStyles.HexNumber);
            int realenMsec = 0;

            byte[] bb = HexLib.GetHexBytes(sa[3]);

            Cmd.CMDTxCANFrame cmd = new Cmd.CMDTxCANFrame((uint)id, (uint)realenMsec, (uint)flag, bb);

            // The Run result is not checked, so the method reports true whenever a link exists.
            int res = comm.Run(cmd, (o, v) => _OnLog(o.ToString()));

            return true;
        }

        /// <summary>
        /// Set by Stop to end Begin's retry loop; that loop clears it when it starts.
        /// </summary>
        private bool stopped = false;

        /// <summary>
        /// Returns at once while running is set. Otherwise a thread retries _begin every 100 ms
        /// until it succeeds or Stop is called.
        /// </summary>
        public override void Begin(HWConfig c)
        {
            if (running)
                return;

            running = true;

            var t = new Thread(() =>
            {
                stopped = false;
                while (!stopped)
                {
                    if (_begin(c))
                        return;

                    Thread.Sleep(100);
                }
            })
            { Name = "SellaNix.Begin" };
            t.Start();
        }

        private bool _begin(HWConfig c)
        {
            CfgDone = false;

            cfg = c;

            multiECUMode = !string.IsNullOrWhiteSpace(cfg.FilterMask);

            // A "KL" prefix, as in "KL10400", selects K-Line; any other text is treated as a CAN
            // rate such as "500k".
            if (cfg.Baudrate.StartsWith("KL"))
                cfg.Iface = CommIterface.KLine;
            else
                cfg.Iface = CommIterface.CAN;

            // The name of the last device used is handed to GetComm and is replaced below once a
            // device is found.
            string prevCommName = SettingsManager.Default.GetSetting("LastComm", "");

            scanningFlag.Reset();
            scanning = true;
            comm = ICOMM.GetComm(COMMPrio.ANY, prevCommName);
            scanning = false;
            scanningFlag.Set();

            // With no device, running is cleared and the false result sends Begin's thread back to
            // sleep and retry.
            if(comm == null)
            {
                _OnLog("No device found");
                running = false;
                return false;
            }

            SettingsManager.Default.SaveSetting("LastComm", comm.Name);

            if (cfg.Iface == CommIterface.KLine)
            {
                _flag = 0x00;

                ECUConfig = KLConfig;
                GetECUResponseAsync = GetECUResponseAsyncKL;
            }
            else
            {
                _flag = cfg.ECUId > 0x7FF ? 0x01 : 0x00;

                ECUConfig = CANConfig;
                GetECUResponseAsync = GetECUResponseAsyncCAN;
            }

            // Mirrors the connection state into App2HW. Version is filled the first time the
            // adapter reports one while it still reads "NA".
            comm.OnConnChanged = (v) =>
            {
                App2HW = v;

                if (Version == "NA" && comm.Ver != null)
                {
                    Version = comm.Ver.Ver;

                    InvokeConnectionChanged();
                }
            };

            comm.OnLog = _OnLog;
            // Raw data is ignored here; the request functions read replies from comm.RxQ and
            // comm.RxWait instead.
            comm.OnData = (byte[] d, int l) => null;

            running = true;
            comm.Start(false);

            // wait for ecucfg
            while (running)
            {
                // Retries the configuration every 100 ms; Stop clearing running also ends the
                // loop.
                if (ECUConfig())
                {
                    break;
                }
                Thread.Sleep(100);
            }

            // Publishes completion for callers waiting on CfgDoneEvent.
            CfgDone = true;
            CfgDoneEvent.Set();

            if (comm.Ver != null)
            {
                Version = comm.Ver.Ver;
                InvokeConnectionChanged();
            }

            App2HW = true;
            return true;
        }

        private bool CANConfig()
        {
            // The rate text is lowercased and stripped of "k", so "500K" becomes 500, while
            // "500kbps" leaves "500bps" and uint.Parse throws. Success means Run returned 0.
            return comm.Run(new Cmd.CANCfg((uint)cfg.ECUId, (uint)cfg.TesterId, uint.Parse(cfg.Baudrate.ToLowerInvariant().Replace("k", "")), cfg.FilterMask), (s, v) =>
            {
                if (s is CmdRes res)
                    _OnLog(res.ToString());
                else
                    _OnLog(s.ToString());
            }) == 0;
        }

        public override void FlushAsync()
        {
            lock (AsyncMsgs)
            {
                AsyncMsgs.Clear();
            }
        }

        private void Add2AsyncMsgs(CmdResRxCAN v)
        {
            lock (AsyncMsgs)
            {
                AsyncMsgs.Add(v);
            }
        }

        /// <summary>
        /// Empties comm.RxQ under the comm lock. In multi-ECU mode its CAN frames are first copied
        /// to AsyncMsgs; otherwise they are discarded. The locks are taken comm first, then
        /// AsyncMsgs, matching PollAsyncRecv.
        /// </summary>
        private void FlushQ2Async()
        {
            if (comm == null)
                return;
            lock (comm) // lock - GetECUResponse
            {
                if (multiECUMode && comm.RxQ.Count > 0)
                {
                    lock (AsyncMsgs)
                    {
                        foreach (CmdResRx resRx in comm.RxQ)
                            if (resRx is CmdResRxCAN v)
                                AsyncMsgs.Add(v);
                    }
                }

                comm.RxQ.Clear();
            }
        }
        /// <summary>
        /// Returns null, not an empty array, when nothing is waiting. The list is swapped for a new
        /// one inside the lock, so the conversion to ECUResponse happens without holding it.
        /// </summary>
        public override galvovik.ECUResponse[] PollAsyncRecv()
        {
            FlushQ2Async();

            List<CmdResRxCAN> ar;
            lock (AsyncMsgs)
            {
                if (AsyncMsgs.Count == 0)
                    return null;

                ar = AsyncMsgs;
                AsyncMsgs = new List<CmdResRxCAN>();
            }

            List<ECUResponse> res = new List<ECUResponse>();
            foreach (CmdResRxCAN rx in ar)
                res.Add(new ECUResponse() { ECUId = rx.Frame.id, Payload = rx.Frame.Payload });

            return res.ToArray();
        }

        private bool KLConfig()
        {
            // Baudrate is read as a "kl" prefix plus the rate, then an optional mask, format and
            // init, separated by commas or semicolons. "KL10400" gives rate 10400, mask 0xC0,
            // format 1 and init "81". The rate must fit in a ushort, or Parse throws.
            string[] args = cfg.Baudrate.Trim().ToLowerInvariant().Split(new char[] { ',', ';' });
            ushort baudrate = args.Length > 0 ? ushort.Parse(args[0].Substring(2)) : (ushort)10400;

            // Kept in the field because every K-Line request built later passes it again.
            klHdrMask = args.Length > 1 ? (byte)HexLib.ParseInt(args[1]) : (byte)0xC0;
            ushort fmt = args.Length > 2 ? (byte)HexLib.ParseInt(args[2]) : (ushort)1;

            string klInit = args.Length > 3 ? args[3] : "81";

            Cmd.KLCfg cmd = new Cmd.KLCfg(fmt, baudrate, (byte)cfg.ECUId, (byte)cfg.TesterId, klHdrMask, klInit);

            return comm.Run(cmd, (s, v) =>
            {
                if (s is CmdRes res)
                    _OnLog(res.ToString());
                else
                    _OnLog(s.ToString());
            }) == 0;
        }

        /// <summary>
        /// The order matters. Setting stopped ends Begin's loop, and waiting out the scan keeps
        /// comm from being stopped while GetComm is still choosing it. Clearing running ends any
        /// configuration loop in _begin.
        /// </summary>
        public override void Stop()
        {
            stopped = true;

            if(scanning)
                scanningFlag.WaitOne();

            CfgDone = false;
            running = false;

            comm?.Stop();
        }

        /// <summary>
        /// Serves both as the lock that lets only one GetECUResponse run at a time and as the
        /// signal its worker thread sets when done.
        /// </summary>
        static AutoResetEvent GetECUResponseMx = new AutoResetEvent(false);

        /// <summary>
        /// Reshapes an assembled multi-frame payload, while single frames (longFrame false) pass
        /// through unchanged; it also sets HW2ECU on every call. Above 254 bytes, the first two
        /// bytes are replaced by 0xFF and a big-endian count of the rest: 300 bytes become FF 01 2A
        /// followed by bytes 2 to 299. From 9 to 254 bytes, only the first byte is dropped, and up
        /// to 8 bytes are returned as they are.
        /// </summary>
        private byte[] FormatFFCAN(byte[] d, bool longFrame)
        {
            HW2ECU = true;

            if (!longFrame)
                return d;

            if (d.Length > 254)
            {
                byte[] p = new byte[d.Length + 1];

                int j = 2;
                p[0] = 0xFF;
                p[1] = (byte)((d.Length - 2) / 256);
                p[2] = (byte)(d.Length - 2);
                for (int i = 3; i < p.Length; i++)
                    p[i] = d[j++];

                return p;
            }
            else if (d.Length > 8)
            {
                byte[] p = new byte[d.Length - 1];

                int j = 1;
                for (int i = 0; i < p.Length; i++)
                    p[i] = d[j++];

                return p;
            }
            else
                return d;
        }

        /// <summary>
        /// A worker thread calls GetECUResponseAsync repeatedly for up to 10 s, sleeping 100 ms
        /// after each InvalidResponse or NegativeResponse, and stops on null or any other result.
        /// The caller blocks on GetECUResponseMx until the worker signals, which also happens after
        /// an exception.
        /// </summary>
        public override ECUResponse GetECUResponse(ECURequest rq)
        {
            lock (GetECUResponseMx)
            {
                GetECUResponseMx.Reset();

                ECUResponse res = null;

                Thread t = new Thread(() =>
                {
                    DateTime end = DateTime.Now.AddSeconds(10);

                    try
                    {
                        while (end > DateTime.Now)
                        {
                            res = GetECUResponseAsync(rq);

                            if (res == null)
                            {
                                // Null means the adapter sent a NAK; it is handled after the wait.
                                break;
                            }

                            if (res.ErrType == ECUResponse.ErrorType.InvalidResponse ||
                                res.ErrType == ECUResponse.ErrorType.NegativeResponse)
                            {
                                Thread.Sleep(100);
                            }
                            else
                                break;
                        }

                        GetECUResponseMx.Set();
                    }
                    catch (Exception e)
                    {
                        Debug.Print(e.Message);
                        GetECUResponseMx.Set();
                    }
                })
                { Name = "GetECUResponse" };
                t.Start();

                GetECUResponseMx.WaitOne();

                if (res == null)
                {
                    // After a NAK, the interface is reconfigured and the request tried once more.
                    // A null without a NAK, or a failed retry, is reported as HWErr "HW No Resp".
                    if (comm != null && comm.LastNak != null)
                    {
                        if (ECUConfig())
                        {
                            GetECUResponseMx.Reset();
                            ECUResponse res2 = null;

                            Thread t2 = new Thread(() =>
                            {
                                try
                                {
                                    res2 = GetECUResponseAsync(rq);
                                }
                                finally
                                {
                                    GetECUResponseMx.Set();
                                }
                            })
                            { Name = "GetECUResponse2" };
                            t2.Start();

                            GetECUResponseMx.WaitOne();
                        
                            if(res2 != null)
                                return res2;
                        }
                    }

                    return new ECUResponse() { IsPositive = false, Result = "HW No Resp", ErrType = ECUResponse.ErrorType.HWErr };
                }

                if (res.ErrType == ECUResponse.ErrorType.NegativeResponse)
                {
                    return res;
                }

                return res;
            }
        }
        DateTime lastTs = DateTime.Now;

        /// <summary>
        /// Returns null only when the adapter NAKs the send, which GetECUResponse takes as a cue to
        /// reconfigure. Every other outcome is an ECUResponse, with exceptions turned into HWErr.
        /// </summary>
        private ECUResponse GetECUResponseAsyncKL(ECURequest rq)
        {
            ECUResponse res;

            try
            {
                // While the link is down, Begin is kicked (it ignores the call if already running)
                // and the request fails at once.
                if (!App2HW)
                {
                    Begin(cfg);
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "HW not active" };
                }

                if (comm == null)
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "HW not active" };

                lock (comm)
                {
                    // Stale replies and signals from an earlier exchange are cleared before
                    // sending so they cannot be taken as this reply.
                    comm.RxQ.Clear();
                    comm.RxWait.Reset();
                    comm.LastNak = null;
                }

                Cmd.KLTxMsg cmd = new Cmd.KLTxMsg((byte)cfg.ECUId, (byte)cfg.TesterId, klHdrMask, rq.GetReq());

                int r = comm.Run(cmd, (o, v) => _OnLog(o.ToString()));

                // Run returning 1 is treated as a lost adapter, and everything is stopped.
                if (r == 1)
                {
                    Stop();
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "HW disconnected" };
                }

                lastTs = DateTime.Now;

                // The first reply must signal within 500 ms; after that, each further wait allows
                // 1000 ms.
                if (!comm.RxWait.WaitOne(500))
                {
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.Timeout, Result = "No Response" };
                }

                if (comm.LastNak != null)
                {
                    return null;
                }

                do
                {
                    List<CmdResRx> rr;

                    lock (comm)
                    {
                        // RxQ is swapped for a fresh list under the lock, so frames can keep
                        // arriving while this batch is read.
                        rr = comm.RxQ;
                        comm.RxQ = new List<CmdResRx>();
                    }

                    foreach (CmdResRx resRx in rr)
                    {
                        if (!resRx.IsValid)
                        {
                            continue;
                        }

                        // An empty payload is read as the ECU dropping off: K-Line is reconfigured
                        // and the request fails.
                        if (resRx.Payload.Length == 0)
                        {
                            if (HW2ECU)
                                HW2ECU = false;

                            ECUConfig();
                            return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "ECU disconnected" };
                        }

                        ECUResponse rsp = rq.FF.GetResponse(resRx.Payload);
                        // ResponsePending replies are skipped, and the loop keeps waiting for the
                        // final one.
                        if (rsp.ErrType == ECUResponse.ErrorType.ResponsePending)
                        {
                            continue;
                        }

                        return rsp;
                    }
                } while (comm.RxWait.WaitOne(1000));

                // Reached when no signal comes within 1000 ms. It is typed Timeout, so
                // GetECUResponse does not repeat it.
                res = new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.Timeout, Result = "Partial Response" };
            }
            catch (Exception e)
            {
                res = new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = e.Message };
            }

            return res;
        }

        /// <summary>
        /// A Timeout gets one more attempt after 500 ms; other results, including null, are
        /// returned as they are.
        /// </summary>
        private ECUResponse GetECUResponseAsyncCAN(ECURequest rq)
        {
            ECUResponse res = GetECUResponseAsyncCAN2(rq);
            if(res?.ErrType == ECUResponse.ErrorType.Timeout)
            {
                Thread.Sleep(500);
                res = GetECUResponseAsyncCAN2(rq);
            }
            return res;
        }
        private ECUResponse GetECUResponseAsyncCAN2(ECURequest rq)
        {
            int rxt = 0;

            ECUResponse res;

            byte[] rqp;
            Cmd.CMDTxCANFrame cmd;
            int r;
            Cmd.CMDTxCANFrame mfr;
            List<CmdResRx> rr;

            try
            {
                if (!App2HW)
                {
                    Begin(cfg);
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "HW not active" };
                }

                rqp = rq.GetReq();
                cmd = new Cmd.CMDTxCANFrame((uint)cfg.ECUId, (uint)cfg.TesterId, (uint)_flag, rqp);

                if (comm == null)
                {
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "HW not active" };
                }

                // Pending frames are moved rather than cleared, so in multi-ECU mode traffic from
                // other ECUs still reaches PollAsyncRecv.
                FlushQ2Async(); // lock -> comm

                lock (comm)
                {
                    comm.RxWait.Reset();
                    comm.LastNak = null;
                }

                r = comm.Run(cmd, (o, v) => _OnLog(o.ToString()));

                if (r == 1)
                {
                    Stop();
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = "HW disconnected" };
                }

                lastTs = DateTime.Now;

                // The first reply must come within 1000 ms.
                if (!comm.RxWait.WaitOne(1000))
                {
                    _OnLog(null);
                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.Timeout, Result = "ECU No Response" };
                }

                if (comm.LastNak != null)
                {
                    return null;
                }

                // Holds the first frame of a multi-frame reply. Later frames with the request's
                // RxID are appended until AddFrame reports Complete or another result.
                mfr = null;

                do
                {
                    lock (comm)
                    {
                        rr = comm.RxQ;
                        comm.RxQ = new List<CmdResRx>();
                    }

                    for (int i = 0; i < rr.Count; i++)
                    {
                        CmdResRxCAN rxr = rr[i] as CmdResRxCAN;

                        if(!rxr.IsValid)
                        {
                            continue;
                        }

                        // Frames from other IDs go to AsyncMsgs instead of being processed here.
                        if (multiECUMode)
                        {
                            if (rxr.Frame.id != rq.FF.RxID)
                            {
                                // Add to async list
                                Add2AsyncMsgs(rxr);
                                continue;
                            }
                        }

                        // Process this msg
                        if (mfr != null)
                        {
                            Cmd.CMDTxCANFrame.AddFrameRes addRes = mfr.AddFrame(rxr.Frame);

                            switch (addRes)
                            {
                                case Cmd.CMDTxCANFrame.AddFrameRes.Complete:
                                    ECUResponse rsp = rq.FF.GetResponse(FormatFFCAN(mfr.Payload, true));

                                    if (rsp.ErrType == ECUResponse.ErrorType.ResponsePending)
                                        continue;

                                    return rsp;

                                case Cmd.CMDTxCANFrame.AddFrameRes.Pending:
                                    continue; // next frame

                                // Any other AddFrame result is reported as CorruptResponse, named
                                // after that result.
                                default:
                                    return new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.CorruptResponse, Result = addRes.ToString() };
                            }
                        }
                        else
                        {
                            if (rxr.Frame.MultiRx)
                            {
                                mfr = rxr.Frame;
                            }
                            else
                            {
                                rqp = FormatFFCAN(rxr.Frame.Payload, false);

                                var rsp = rq.FF.GetResponse(rqp);

                                // After a ResponsePending single frame, each later wait is 5000 ms
                                // longer than rq.RxTout.
                                if (rsp.ErrType == ECUResponse.ErrorType.ResponsePending)
                                {
                                    rxt = 5000;
                                    continue;
                                }

                                // Positive, negative and Timeout results end the exchange; other
                                // single-frame results fall through to the next frame in the
                                // batch.
                                if (rsp.IsPositive || rsp.ErrType == ECUResponse.ErrorType.NegativeResponse)
                                {
                                    return rsp;
                                }

                                if (rsp.ErrType == ECUResponse.ErrorType.Timeout || i >= rr.Count)
                                {
                                    return rsp;
                                }
                            }
                        }
                    }

                } while (comm.RxWait.WaitOne(rq.RxTout + rxt));

                // Typed InvalidResponse, unlike the K-Line path, so GetECUResponse repeats the
                // whole request every 100 ms until its 10 s limit.
                res = new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.InvalidResponse, Result = "Partial Response" };
            }
            catch (Exception e)
            {
                res = new ECUResponse() { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr, Result = e.Message };
            }

            return res;
        }

        #region Logging

        DateTime ts = DateTime.Now;
        private int count = 0;

        /// <summary>
        /// Formats a line as second.milliseconds, the gap since the previous call and a running
        /// count, followed by the bytes in hex. A call at 12.345 s, 20 ms after the last, with
        /// count 3 and bytes 01 A0 gives "12.345 00020 3: 01 A0". Each call updates ts and count.
        /// </summary>
        private string PrintBytes(byte[] bb)
        {
            DateTime dt = DateTime.Now;

            TimeSpan delt = dt - ts;

            StringBuilder sb = new StringBuilder();

            sb.Append(dt.Second).Append(".")
                .Append(dt.Millisecond.ToString("000"))
                .Append(" ")
                .Append(delt.TotalMilliseconds.ToString("00000"))
                .Append(" ")
                .Append(count++).Append(":");

            ts = dt;

            foreach (byte b in bb)
                sb.Append(" ").Append(b.ToString("X02"));

            return sb.ToString();

        }
        #endregion
    }
}
