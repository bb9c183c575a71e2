/*
 * Talks to the adapter over a serial port and splits the incoming byte stream into checksummed
 * frames. Scan and CheckPort probe ports by starting a link in scan mode and waiting for a version
 * reply. _Start launches a worker thread that owns a SerPortImp, with this object as its frame
 * splitter, so the port feeds bytes to Parse(byte). The worker wakes on WaitforRecv, collects
 * complete frames and passes each one to OnData. _Stop cancels the worker and stops the port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;

namespace MileRa.WLOBD
{
    class SerComm : ICOMM, IFrameSplitter
    {
        string port;
        SerPortImp bp;

        /// <summary>
        /// The number of data bytes still expected in the frame being parsed, counted down in state
        /// 6.
        /// </summary>
        int len = 0;

        byte cs;

        /// <summary>
        /// Drops a half-parsed frame and returns the parser to waiting for '&lt;'.
        /// </summary>
        public void Flush()
        {
            lock(this)
            {
                frame.Clear();
            }

            st = 0;
        }
        List<byte> frame = new List<byte>();
        CancellationTokenSource ctsWorker;

        /// <summary>
        /// Parser state from 0 to 7, tracking position through the header, length, data, checksum
        /// and '&gt;'.
        /// </summary>
        int st = 0;
        /// <summary>
        /// True only during CheckPort. It turns off AutoReconnect for the probe and is cleared by
        /// _Stop.
        /// </summary>
        bool isScanMode = false;

        Thread worker = null;
        bool started = false;

        public SerComm(string port)
        {
            Name = port;
            // 213 bounds each block that the OTA transfer sends.
            MaxTxBlockLen = 213;
            this.port = port;
        }

        public override bool CheckAvailable()
        {
            // Scan returns a stopped link, and Stop is called once more before reporting success.
            SerComm c = Scan();

            if (c == null)
                return false;

            c.Stop();
            return true;
        }

        /// <summary>
        /// The port must report started within 300 ms. The probe then succeeds if a version frame
        /// has already arrived, or if one arrives within 400 ms of a "readver" request. The link is
        /// stopped on every path, so a returned SerComm must be started again before use.
        /// </summary>
        public static SerComm CheckPort(string p)
        {
            SerComm c = new SerComm(p);

            AutoResetEvent wait4rx = new AutoResetEvent(false);

            c.OnData = (b, l) =>
            {
                foreach (CmdRes r in CmdRes.Parse(b)) 
                    if(r.IsValid && r is CmdResVer v)
                    {
                        c.Ver = v;
                        wait4rx.Set();
                    }

                return null;

            };

            c.isScanMode = true;
            c._Start();

            if (!c.StartFlag.WaitOne(300))
            {
                c.Stop();
                return null;
            }

            if (c.Ver != null)
            {
                c.Stop();
                return c;
            }

            c.Send(new Cmd("readver").GetCmdBytes(0));

            if (wait4rx.WaitOne(400))
            {
                c.Stop();
                return c;
            }
            else
            {
                c.Stop();
                return null;
            }
        }

        internal static SerComm Scan()
        {
            // A negative result ends the scan with null. A positive index is probed first, then
            // every port in list order, so that port may be probed twice; index 0 needs no early
            // probe since the loop starts there.
            int preferred = SerPort.LoadPorts(out string[] ports);

            if (preferred < 0)
                return null;

            SerComm c;

            if (preferred > 0 && (c = CheckPort(ports[preferred])) != null)
                return c;

            foreach (string p in ports)
                if ((c = CheckPort(p)) != null)
                    return c;

            return null;
        }


        /// <summary>
        /// Feeds each byte through the state machine and collects the frames it completes; null
        /// input yields null.
        /// </summary>
        public List<byte[]> Parse(IEnumerable<byte> bb)
        {
            if (bb == null)
                return null;

            List<byte[]> lb = new List<byte[]>();

            foreach (byte b in bb)
            {
                List<byte> l = Parse(b);
                if(l != null)
                    lb.Add(l.ToArray());
            }

            return lb;
        }

        /// <summary>
        /// After a bad length or checksum, drops the current '&lt;' and everything before the next
        /// '&lt;'. The rest is then reparsed from a copy with st reset, and any frames found are
        /// handed straight to the port's queue.
        /// </summary>
        private void ProcRecursive()
        {
            do
            {
                frame.RemoveAt(0);
            }
            while (frame.Count > 0 && frame[0] != '<');

            if (frame.Count > 0)
            {
                st = 0;
                List<byte[]> nf = Parse(frame.ToArray());

                if (nf == null)
                    return;

                for (int i = 0; i < nf.Count; i++)
                    bp.Add(nf[i]);
            }
            else
                st = 0;
        }
        /// <summary>
        /// 0: STX: '<'
        /// 1: 0x01
        /// 2: Len Hi
        /// 3: Len Lo
        /// 4-x: Data
        /// x+1: cs
        /// x+2: '>'
        /// b: Byte to parse
        /// returns the complete frame, or null to continue
        /// </summary>
        public List<byte> Parse(byte b)
        {
            OnRawLog?.Invoke(LogType.Rx, b);
            switch (st)
            {
                case 0: st = b == '<' ? 1 : 0; break;

                case 1:
                    // A second byte above 20 cannot start a frame, so the parser goes back to
                    // looking for '<'.
                    if (b > 20)
                    {
                        st = 0;
                        break;
                    }
                    lock(this)
                    {
                        frame = new List<byte>(); // assign new list instead of clearing since consumer thread might read it asynchronousely
                    }

                    frame.Add((byte)'<');
                    frame.Add(b);
                    st = 2;
                    break;

                case 2: frame.Add(b); st = 3; break;
                // The third byte after '<' is the low byte of len and the next is the high byte:
                // 0x05 then 0x01 gives 261.
                case 3: len = b; frame.Add(b); st = 4; break;

                case 4:
                    len = len + b * 256;
                    frame.Add(b); st = 5;
                    break;

                case 5:
                    // A length over Cmd.MAXRxFrameLen triggers a resync. Otherwise this byte is
                    // the first data byte, so a length of 0 still takes one data byte.
                    if (len > Cmd.MAXRxFrameLen)
                    {
                        ProcRecursive();
                        break;
                    }

                    frame.Add(b);
                    st = 6;
                    break;

                case 6:
                    // With len 3, this byte and the next are stored as data bytes 2 and 3. The
                    // byte after them, where len reaches 0, is taken as the checksum.
                    if (--len > 0)
                    {
                        frame.Add(b);
                        break;
                    }

                    cs = b; st = 7;
                    break;

                case 7:
                    // The checksum over the stored bytes must equal cs and be followed by '>'.
                    // Both are then appended, so the returned frame is complete.
                    if (b == '>' && ICmd.GetCS(frame) == cs)
                    {
                        st = 0;
                        frame.Add(cs);
                        frame.Add(b);
                        return frame;
                    }

                    ProcRecursive();
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns false without writing when the port is down. Otherwise it reports the bytes to
        /// OnRawLog between TxStart and TxEnd, writes them, and returns whether the port is still
        /// running.
        /// </summary>
        public override bool Send(byte[] bb, int rxTout = 0)
        {
            if (!bp.IsRunning)
                return false;

            if (OnRawLog != null)
            {
                OnRawLog(LogType.TxStart, 0);
                foreach (byte b in bb)
                    OnRawLog(LogType.Tx, b);
                OnRawLog(LogType.TxEnd, 0);
            }

            bp.Write(bb, 0, bb.Length);
            return bp.IsRunning;
        }
        public override void _Start()
        {
            // A repeated start only signals StartFlag and logs again.
            if (started)
            {
                StartFlag.Set();
                OnLog?.Invoke("Connected via " + port);
                return;
            }
            started = true;
            ctsWorker = new CancellationTokenSource();

            worker = new Thread(() =>
            {
                bp = new SerPortImp();

                // Probing ports do not reconnect on their own.
                bp.AutoReconnect = !isScanMode;

                bp.Started = (o) =>
                {
                    Active = true;
                    StartFlag.Set();
                    OnLog?.Invoke("Started");
                };

                bp.Stopped = (o) => 
                {
                    Active = false;
                    OnLog?.Invoke("Stopped");
                };

                // Framing is done by this object through FrameSplitter, at 960000 baud with a 300
                // ms write timeout.
                bp.Start(port, new COMSettings() { Baudrate = 960000, WriteTimeout = 300, FrameSplitter = this });

                while (true)
                {
                    if (ctsWorker.IsCancellationRequested)
                        return;

                    try
                    {
                        // The worker sleeps until the port signals received data. Cancellation is
                        // checked again after waking because _Stop sets the same event to release
                        // it.
                        bp.WaitforRecv.Reset();
                        bp.WaitforRecv.WaitOne();

                        if (ctsWorker.IsCancellationRequested)
                            return;

                        List<byte[]> nf = bp.GetFrames();

                        if (nf != null)
                        {
                            foreach (byte[] f in nf)
                            {
                                OnData?.Invoke(f, f.Length);
                            }

                            // Records the time of the last batch of frames.
                            lastRx = DateTime.Now;

                            continue;
                        }

                        Thread.Sleep(10);
                    }
                    catch (ThreadAbortException)
                    {
                        return;
                    }
                    catch
                    {
                        // Other exceptions are swallowed, and the loop continues after 10 ms.
                        Thread.Sleep(10);
                    }
                }
            })
            { Name = "SerComProc", Priority = ThreadPriority.AboveNormal };
            worker.Start();
        }

        /// <summary>
        /// Cancellation is requested before WaitforRecv is set, so the woken worker returns instead
        /// of waiting again. Clearing started makes the next _Start build a new worker.
        /// </summary>
        protected override void _Stop()
        {
            isScanMode = false;
            ctsWorker.Cancel();
            bp?.WaitforRecv.Set();
            bp?.Stop();
            started = false;
        }
    }
}
