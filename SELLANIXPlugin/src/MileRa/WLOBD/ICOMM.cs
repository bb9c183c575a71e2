public delegate void RawDataHandler(byte[] b);

namespace MileRa.WLOBD
{
    public delegate SimData SimDataHandler(byte[] bytes, int len);
#pragma warning disable IDE1006 // Naming Styles

    public enum COMMPrio { ANY, WL, USB, Prev }
#pragma warning restore IDE1006 // Naming Styles
    public delegate void LogHandler(string txt);

    public enum LogType { TxStart, TxEnd, Rx, Tx }
    public delegate void RawLogHandler(LogType t, byte b);

    /// <summary>
    /// A link to the adapter: a serial port (SerComm) or Wi-Fi (TCPComm). Received bytes go through
    /// OnData, which cuts them into frames (a frame may come in pieces) and drops any whose end
    /// byte or checksum is wrong. Each frame then answers the command Run waits for, and a
    /// received message goes to RxQ (RxWait set), the version to Ver, a refusal to LastNak (RxWait
    /// set); the frame is last handed to the handler OnData was set to.
    /// </summary>
    public abstract class ICOMM
    {
        public string Name { get; protected set; }
        public int MaxTxBlockLen { get; protected set; }
        public virtual bool Active { get; protected set; }
        public AutoResetEvent StartFlag = new AutoResetEvent(false);

        public LogHandler OnLog;
        public RawLogHandler OnRawLog;
        public Action<bool> OnConnChanged;

        public CmdResVer Ver;
        public List<CmdResRx> RxQ = new List<CmdResRx>();
        public AutoResetEvent RxWait = new AutoResetEvent(false);
        public CmdRes LastNak;
        protected DateTime lastRx;

        public abstract bool CheckAvailable();
        public abstract bool Send(byte[] data, int rxTout = 0);
        public abstract void _Start();
        protected abstract void _Stop();

        public void Start(bool wait)
        {
            _Start();
            if (wait)
                StartFlag.WaitOne();
        }

        /// <summary>
        /// Ends the link and tells OnConnChanged it is down.
        /// </summary>
        public void Stop()
        {
            _Stop();
            lock (rxBuf)
                rxBuf.Clear();
            OnConnChanged?.Invoke(false);
        }

        SimDataHandler onData;
        List<byte> rxBuf = new List<byte>();
        byte[] sent;
        CmdRes answer;
        AutoResetEvent answered = new AutoResetEvent(false);

        /// <summary>
        /// The getter gives the receiver, never null; the setter sets the handler each frame is
        /// then handed to.
        /// </summary>
        public SimDataHandler OnData
        {
            get { return Receive; }
            set { onData = value; }
        }

        SimData Receive(byte[] b, int l)
        {
            SimData res = null;
            lastRx = DateTime.Now;
            lock (rxBuf)
            {
                rxBuf.AddRange(b.Take(l));
                while (true)
                {
                    int s = rxBuf.IndexOf(0x3C);
                    rxBuf.RemoveRange(0, s < 0 ? rxBuf.Count : s);
                    if (rxBuf.Count < 7)
                        break;
                    int len = rxBuf[3] + rxBuf[4] * 256;
                    if (len > Cmd.MAXRxFrameLen)
                    {
                        rxBuf.RemoveAt(0);
                        continue;
                    }
                    if (rxBuf.Count < len + 7)
                        break;
                    byte[] f = rxBuf.GetRange(0, len + 7).ToArray();
                    if (f[len + 6] != 0x3E)
                    {
                        rxBuf.RemoveAt(0);
                        continue;
                    }
                    rxBuf.RemoveRange(0, f.Length);
                    if (ICmd.GetCS(f.Take(len + 5)) != f[len + 5])
                        continue;
                    foreach (CmdRes r in CmdRes.Parse(f))
                        Dispatch(r);
                    res = onData?.Invoke(f, f.Length) ?? res;
                }
            }
            return res;
        }

        void Dispatch(CmdRes r)
        {
            if (r is CmdResVer v)
                Ver = v;
            else if (r.Status != 0)
                LastNak = r;
            if (r is CmdResRx rx)
                lock (this)
                    RxQ.Add(rx);
            if (r is CmdResRx || r.Status != 0)
                RxWait.Set();
            byte[] c = sent;
            if (c != null && r.CmdId == c[1] && r.Seq == c[2])
            {
                answer = r;
                answered.Set();
            }
        }

        /// <summary>
        /// Sends cmd and waits for its answer, handed to log: 0 done, 1 disconnected, 2 no
        /// answer, 3 refused.
        /// </summary>
        public int Run(ICmd cmd, Action<object, int> log)
        {
            byte[] b = cmd.GetCmdBytes(0);
            answered.Reset();
            sent = b;
            if (!Active || !Send(b))
                return 1;
            if (!answered.WaitOne(2000))
            {
                log?.Invoke("No answer to " + cmd.CmdId, -1);
                return 2;
            }
            log?.Invoke(answer, answer.Status);
            return answer.Status == 0 ? 0 : 3;
        }

        /// <summary>
        /// The adapter on a serial port (the previous one first), or else over Wi-Fi at the
        /// settings WLAddr and WLPort (port[,rx timeout]); null when none answers.
        /// </summary>
        public static ICOMM GetComm(COMMPrio prio, string prevName)
        {
            ICOMM c = null;
            if (prio != COMMPrio.WL)
            {
                try
                {
                    if (!string.IsNullOrEmpty(prevName) && prevName != "WL")
                        c = SerComm.CheckPort(prevName);
                    if (c == null)
                        c = SerComm.Scan();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.Print(e.Message); // no serial port list here
                }
            }
            if (c == null && prio != COMMPrio.USB)
            {
                TCPComm t = new TCPComm(SettingsManager.Default.GetSetting("WLAddr", "192.168.32.1"), SettingsManager.Default.GetSetting("WLPort", "800,300"));
                if (t.CheckAvailable())
                    c = t;
            }
            return c;
        }
    }
}
