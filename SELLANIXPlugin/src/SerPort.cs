/*
 * Wraps System.IO.Ports.SerialPort in two ways and adds port discovery and settings parsing.
 * SerPortRaw reads each received burst into one array, can strip the echo of the last sent bytes,
 * and hands the result to a callback; it reports failures by calling an error callback with null.
 * SerPort splits incoming bytes into frames on the serial event thread, using either an
 * IFrameSplitter or its own framing. It queues the frames under a lock and signals a background
 * thread, which moves them into an IDataCollection and raises DataEvent. COMSettings builds port
 * parameters from a comma string or its own tab-separated form, and AutoPort resolves "Auto" to a
 * port through SerPort.SearchPort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using GarvoVex;

/// <summary>
/// Has no queue thread: the callback runs on the SerialPort event thread. Construction errors are
/// only printed, which can leave _sp null or closed.
/// </summary>
public class SerPortRaw
{
    private SerialPort _sp;
    private RawDataHandler _callback;
    private RawDataHandler _errCallback;
    /// <summary>
    /// When true, each Send stores its buffer in echo so that the next received burst can be
    /// stripped of it.
    /// </summary>
    private bool _echoCancel;
    private bool _disposed = false;

    public void Send(string s)
    {
        Send( System.Text.Encoding.ASCII.GetBytes( s ));
    }

    public void Send(byte[] b)
    {
        Send(b,b.Length);
    }

    /// <summary>
    /// Write failures, including write timeouts, are not thrown; they call _errCallback with null.
    /// </summary>
    public void Send(byte[] b,int len)
    {
        try
        {
            if (_echoCancel)
                echo = b;
            _sp.Write(b,0,len);
        }
        catch( ThreadAbortException ) { throw; }
        catch
        {
            _errCallback(null);
        }
    }

    /// <summary>
    /// Last sent buffer waiting to be removed from received data.
    /// </summary>
    byte[] echo=null;
    /// <summary>
    /// The port is opened before the line settings are applied; SerialPort accepts these property
    /// changes on an open port. A failure is only printed, so the caller cannot tell from
    /// construction whether the port opened.
    /// </summary>
    public SerPortRaw(string port,COMSettings comm, bool echoCancel, RawDataHandler callback, RawDataHandler errCallback)    
    {
        try
        {
            _errCallback = errCallback;
            _echoCancel = echoCancel;

            this._callback = callback;
            _sp = new SerialPort(port);
            _sp.Open();
            _sp.DataReceived += DataReceived;
            _sp.ErrorReceived += _sp_ErrorReceived;
            _sp.BaudRate = comm.Baudrate;
            _sp.ReadTimeout = comm.ReadTimeout;
            _sp.WriteTimeout = comm.WriteTimeout;
            _sp.DataBits = comm.Databits;
            _sp.Parity = comm.Parity;
            _sp.StopBits = comm.Stopbits;
        }
        catch (ThreadAbortException) { throw; }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }
    /// <summary>
    /// Like the COMSettings overload, but takes only a baud rate and one timeout used for both read
    /// and write. Data bits, parity and stop bits keep SerialPort's defaults.
    /// </summary>
    public SerPortRaw(string port, int baud, int rTout, bool echoCancel, RawDataHandler callback, RawDataHandler errCallback)
    {

        try
        {
            _errCallback = errCallback;
            _echoCancel = echoCancel;

            this._callback = callback;
            _sp = new SerialPort(port);
            _sp.Open();
            _sp.DataReceived += DataReceived;
            _sp.ErrorReceived += _sp_ErrorReceived;
            _sp.BaudRate = baud;
            _sp.ReadTimeout = rTout;
            _sp.WriteTimeout = rTout;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }

    private void _sp_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        _errCallback(null);
    }

    void DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (e.EventType == SerialData.Chars)
            {
                if (_disposed)
                    return;
                List<byte> frame = new List<byte>();
                // Reads byte by byte until a read fails. SerialPort signals a read timeout with an
                // exception, so a burst ends once the line has been quiet for ReadTimeout ms, and
                // everything received up to then goes into one callback.
                while (true)
                {
                    int v = -1; 
                    try
                    {
                       v = _sp.BaseStream.ReadByte();
                    }
                    catch { v = -1;}
                    if (v == -1)
                    {
                        Thread.Sleep(1);
                        break;
                    }
                    frame.Add((byte) (v & 255));
                }

                // Removes the echo byte by byte from the front and stops at the first mismatch.
                // Example: after sending 01 02, receiving 01 02 03 delivers 03, while receiving 01
                // 05 03 delivers 05 03.
                if (echo != null && frame.Count >= echo.Length)
                {
                    for (int i = 0; i < echo.Length; ++i)
                    {
                        if (frame[0] != echo[i])
                            break;
                        
                        frame.RemoveAt(0);
                    }
                   
                    // Cleared even after a mismatch, so an echo is checked against one burst only.
                    // A burst shorter than the echo keeps it for the next burst.
                    echo = null;
                }
                   

                // The array is empty when the very first read fails.
                _callback(frame.ToArray());
            }
        }
        catch 
        {
            _errCallback(null);
        }
    }

    /// <summary>
    /// Setting _disposed first makes a DataReceived event that is already queued return without
    /// reading. Errors from Close are ignored.
    /// </summary>
    public void Stop()
    {
        try
        {
            _disposed = true;
            _sp.Close();
        }
        catch
        {
        }        
    }
}

/// <summary>
/// Holds either a manual port name or the literal "Auto"; only the Auto case looks at device names.
/// </summary>
public class AutoPort
{
    string _driverName;
    string _setPort;
    string _port;

    /// <summary> INIT CLASS + SET DRIVER NAME WHERE WE LOOKING FOR </summary>
    public AutoPort(string driverName)
    {
        _setPort = "Auto"; _driverName = driverName;
    }

    /// <summary> GET COM PORT NAME </summary>
    public string GetPortName()
    {
        if (_setPort != "Auto")
            return _setPort; // IF SO, RETURN HAND USED COMPORT

        // OTHERWISE FIND COMPORT AUTOMATIC
        int prev = 0;
        // prev starts at 0 on every call, so this returns the first device whose name contains
        // _driverName, or null. The result is cached in _port for GetDisplayName.
        _port = SerPort.SearchPort(_driverName, ref prev);
        return _port;
    }

    public string GetSetting()
    {
        return _setPort;
    }

    /// <summary>
    /// Passing "Auto" switches back to automatic search.
    /// </summary>
    public void SetPort(string port)
    {
        _setPort = port;

    }

    public string GetDisplayName()
    {
        // Before any automatic search _port is null and the text is "Auto(???)". After a search
        // that found COM4 it is "Auto(COM4)".
        if (_setPort == "Auto")
            return "Auto(" + (_port ?? "???") + ")";
        else
            return _setPort;
    }
}

/// <summary>
/// FrameSplitter is not included in Serialize, so it is lost on a Serialize/Deserialize round trip.
/// </summary>
public class COMSettings
{
    /// <summary>
    /// Fields are positional, and all after the first are optional. Parsing stops at the first
    /// missing field and keeps the defaults from the parameterless constructor. Example:
    /// "19200,7,E,2" gives 19200 baud, 7 data bits, even parity and two stop bits, with timeouts
    /// staying at 400/100. int.Parse throws on non-numeric text in a numeric field.
    /// </summary>
    public COMSettings(string param) : this()
    {
        var pars = param.Split(',');
        Baudrate = int.Parse(pars[0]);
        if (pars.Length < 2) return;
        Databits = int.Parse(pars[1]);
        if (pars.Length < 3) return;
        // Only e/E and o/O are recognized; any other text means no parity.
        switch (pars[2])
        {
            case "e":
            case "E":
                Parity = Parity.Even;
                break;
            case "o":
            case "O":
                Parity = Parity.Odd;
                break;
            default:
                Parity = Parity.None;
                break;
        }
        if (pars.Length < 4) return;
        Stopbits = ParseStopBits(pars[3]);
        if (pars.Length < 5) return;
        ReadTimeout = int.Parse(pars[4]);
        if (pars.Length < 6) return;
        WriteTimeout = int.Parse(pars[5]);
        if (pars.Length<7)
            return;
        // Any nonzero integer requests DTR when the port starts.
        SetDTR = int.Parse(pars[6]) != 0;

        if (pars.Length < 8)
            return;

        // "FS1" installs an FS built from the two timeouts parsed above. Any other value leaves
        // FrameSplitter null, and SerPort then uses its own framing.
        switch (pars[7])
        {
            case "FS1":
                FrameSplitter = new FS(ReadTimeout, WriteTimeout);
                break;
        }
    }

    public COMSettings()
    {
        Baudrate = 9600;
        Parity = Parity.None;
        Stopbits = StopBits.One;
        Databits = 8;
        ReadTimeout = 400;
        WriteTimeout = 100;
    }

    [Description("Settings for COM Port")]
    [Category("COM Port")]
    [DisplayName("Baudrate")]
    public int Baudrate { get; set; }

    [Description("Parity type, usually none")]
    public Parity Parity { get; set; }

    [Description("Write timeout in milliseconds")]
    public int WriteTimeout { get; set; }

    [Description("Databits usually 7/8")]
    public int Databits { get; set; }

    [Description("Read timeout in milliseconds")]
    public int ReadTimeout { get; set; }

    [Description("Stopbits, usually 1")]
    public StopBits Stopbits { get; set; }

    [Description("Set DTR when Start, usually false")]
    public bool SetDTR { get; internal set; }


    public string Serialize()
    {
        // Uses tabs and a different field order from the comma constructor: baud, parity, write
        // timeout, data bits, read timeout, stop bits, DTR flag. The defaults give 9600, None,
        // 100, 8, 400, One, 0 joined by tabs.
        var serialized =  Baudrate + "\t" + Parity + "\t" + WriteTimeout + "\t" + Databits + "\t" + ReadTimeout + "\t" + Stopbits + "\t" + ( SetDTR ? "1" : "0" );
        return serialized;
    }
    /// <summary>
    /// Numeric text is multiplied by ten and truncated: "1" gives 10 (One), "1.5" gives 15
    /// (OnePointFive), "2" gives 20 (Two), and any other number gives None. Non-numeric text must
    /// be a StopBits name such as "One", which is what Serialize writes; otherwise Enum.Parse
    /// throws.
    /// </summary>
    public static StopBits ParseStopBits(string str)
    {
        if ( Single.TryParse(str, out var sbf) )
        {
            switch ((int) (sbf*10.0f))
            {
                case 10:
                    return StopBits.One;
                case 15:
                    return StopBits.OnePointFive;
                case 20:
                    return StopBits.Two;
                default:
                    return StopBits.None;
            }
        }
        else
        {
            return (StopBits) Enum.Parse(typeof(StopBits), str);
        }
    }
    /// <summary>
    /// Reads Serialize's layout. The first five fields are required, and a missing one throws. Stop
    /// bits default to One and DTR to off when the string is shorter, and FrameSplitter stays null.
    /// </summary>
    public static COMSettings Deserialize(string ser)
    {
        var pars = ser.Split('\t');
        COMSettings cs = new COMSettings();
        cs.Baudrate = int.Parse(pars[0]);
        cs.Parity = (Parity) Enum.Parse(typeof(Parity), pars[1]);
        cs.WriteTimeout = int.Parse(pars[2]);
        cs.Databits = int.Parse(pars[3]);
        cs.ReadTimeout = int.Parse(pars[4]);
        cs.Stopbits = pars.Length > 05 ? ParseStopBits(pars[5]) : StopBits.One;
        cs.SetDTR = pars.Length > 6 && pars[6] != "0";
        return cs;
    }

    public IFrameSplitter FrameSplitter { get; set; }
}

/// <summary>
/// Frames are produced on the SerialPort event thread in DataReceived and consumed on the SerPortQ
/// thread started by the constructor. They pass between the two through _q, which is guarded by
/// _qLock and signalled by _qe.
/// </summary>
class SerPort : IDisposable
{
    #region public methods

    private Thread _t;

    public event OnData DataEvent;
    /// <summary>
    /// Zero means frames are capped at MaxPacketLen bytes; a positive value enables fixed-length
    /// packets that begin with a 0x55 0xAA header.
    /// </summary>
    private int _packetLen;
    public int MaxPacketLen = 40;
    private TXENMode TXEnableMode = TXENMode.None;
    /// <summary>
    /// Idle wait in ms for the queue thread. When it passes without a signal, the frame splitter is
    /// called with Parse(null).
    /// </summary>
    private int rxTout;

    public bool AutoReconnect = false;
    private SerialPort _port;
    private bool _started;
    IDataCollection DataCollection;

    IFrameSplitter frameSplitter;
    bool _disposed;

    public event Action<SerPort> Error = null;

    /// <summary>
    /// The queue thread replaces this instance rather than clearing it, so Append must enqueue
    /// under _qLock to reach the current queue.
    /// </summary>
    Queue<IEnumerable<byte>> _q = new Queue<IEnumerable<byte>>();
    object _qLock = new object();
    AutoResetEvent _qe = new AutoResetEvent(false);
    private bool _stopRequested = false;
    /// <summary>
    /// Partial frame and header state carried from one DataReceived call to the next, so a packet
    /// can span several serial events.
    /// </summary>
    List<byte> rxFrame = new List<byte>();
    int rxState;









    public SerPort()
    {
        _t = new Thread(() =>
        {
            while (!_disposed)
            {
                // WaitOne(0) returns at once and would spin the loop, so zero is raised to 1 ms.
                if (rxTout == 0) rxTout = 1;
                if (!_qe.WaitOne(rxTout))
                {
                    if (_disposed)
                        return;
                    // A timeout means no new data arrived for rxTout ms; Parse(null) gives the
                    // splitter a chance to return frames while the line is idle.
                    var frames = frameSplitter?.Parse(null);
                    if (frames!=null)
                        lock (_qLock)
                        {
                            foreach (var b in frames)
                            {
                                _q.Enqueue(b.ToArray());
                            }
                        }
                }
                if (_disposed)
                    return;

                Queue<IEnumerable<byte>> q;
                lock( _qLock )
                {
                    // Swapping in a new queue keeps the lock short, so DataCollection.Add and the
                    // handlers run without blocking DataReceived.
                    q = _q;
                    _q = new Queue<IEnumerable<byte>>();
                }
                try
                {
                    while (q.Count > 0)
                    {
                        var bb = q.Dequeue();
                        DataCollection?.Add(bb.ToArray());
                    }
                    // Raised after every wake, including idle timeouts that added nothing.
                    // Handlers run on this thread, so calling Dispose from a handler would wait in
                    // Join on its own thread. Exceptions from handlers are swallowed.
                    DataEvent?.Invoke(this, DataCollection);
                }
                catch (ThreadAbortException) { throw; }
                catch
                {
                }
            }
        }) { Name = "SerPortQ" };
        _t.Start();
    }

    public int RxTout
    {
        // Needs a created port. Sets both the queue thread's idle wait and the port's ReadTimeout.
        set { rxTout = value; _port.ReadTimeout = value; }
    }

    public SerPort(int packetLen) : this()
    {
        _packetLen = packetLen;
    }

    /// <summary>
    /// cmb is dynamic and resolved at run time; it must expose Items (with Clear, Add and Count)
    /// and SelectedIndex. The index selected is the last WMI port whose name contains "USB", or -1
    /// if there is none.
    /// </summary>
    public static void LoadPorts(dynamic cmb)
    {
        int SelIndex = LoadPorts(out var ports);

        cmb.Items.Clear();
        foreach (string s in ports)
        {
            cmb.Items.Add(s);
        }
        if (cmb.Items.Count > 0)
            cmb.SelectedIndex = SelIndex;
    }

    /// <summary>
    /// Returns the port of the first matching device other than the one at prevIdx, and stores that
    /// device's position in prevIdx. If nothing is found it returns null and resets prevIdx to 0.
    /// </summary>
    public static string SearchPort(string srch, ref int prevIdx)
    {
        Dictionary<string, string> portNames = new Dictionary<string, string>();

        string[] portNamesOnlyTab = SerialPort.GetPortNames();

        using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
        {
            int Idx = 0;

            foreach (ManagementBaseObject port in searcher.Get().Cast<ManagementBaseObject>().ToList())
            {
                // Counts every entity from 1, before any filtering, so Idx is the device's
                // position in this query's result.
                Idx++;
                string desc = port.GetPropertyValue("name").ToString();
                int pos = desc.IndexOf("(COM", StringComparison.InvariantCulture);
                if (pos < 0)
                    continue;
                // For "USB Serial Device (COM3)", pos points at "(", and the substring skips it
                // and the last character, giving "COM3". This assumes the name ends with ")".
                string portName = desc.Substring(pos + 1, desc.Length - pos - 2);

                if (desc.IndexOf(srch) < 0) // index of searching substring
                    continue;

                // Only the exact previous position is skipped. With matches at positions 1 and 3,
                // prevIdx 0 returns the first, 1 returns the third, and 3 returns the first again.
                if (prevIdx == Idx) // same device index? (dont need it. next device)
                    continue;
                prevIdx = Idx;
                return portName; // return first com port which contain what we search
            }
        }
        prevIdx = 0;
        return null;
    }

    public static int LoadPorts(out string[] portNames)
    {
        Dictionary<string, string> portNamesWithDesc = new Dictionary<string, string>();

        string[] portNamesOnlyTab = SerialPort.GetPortNames();
        int fi = -1;

        using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
        {
            int Idx = 0;

            var portsObj = searcher.Get();
            try
            {
                // Reading Count runs the query and can throw. An empty result and a failed query
                // both fall back to the plain port names with no preferred index.
                if (portsObj.Count <= 0)
                {
                    portNames = portNamesOnlyTab;
                    return fi;
                }
            }
            catch( ThreadAbortException ) { throw; }
            catch
            {
                portNames = portNamesOnlyTab;
                return fi;
            }



            foreach (ManagementBaseObject port in portsObj)
            {
                string desc = port.GetPropertyValue("name").ToString(); 
                int pos = desc.IndexOf("(COM", StringComparison.InvariantCulture);
                if ( pos < 0 )
                    continue;
                string portName = desc.Substring(pos + 1, desc.Length - pos - 2);
                if( desc.IndexOf("USB", StringComparison.InvariantCulture) >= 0 )
                    fi = Idx;
                // Add throws if two entities produce the same port name.
                portNamesWithDesc.Add(portName, desc);
                Idx++;
            }

        }
        // Ports without a WMI entry use their own name as description.
        foreach (string portName in portNamesOnlyTab)
            if (!portNamesWithDesc.ContainsKey(portName))
                portNamesWithDesc.Add(portName, portName);
        portNames = portNamesWithDesc.Keys.ToArray();
        return fi;
    }

    public string PortName
    {
        get { return _port != null ? _port.PortName : ""; }
    }

    public bool RtsEnable
    {
        set
        {
            _port.RtsEnable = value;
        }
    }

    public Stream BaseStream => _port.BaseStream;


    public void Start(string port, IDataCollection dataCollection)
    {
        // The object initializer runs the parameterless constructor, so stop bits are One, DTR is
        // off and there is no frame splitter.
        Start(port, dataCollection, new COMSettings { Baudrate = 960000, Databits = 8, ReadTimeout = 500, WriteTimeout = 300, Parity = Parity.None } );
    }

    
    /// <summary>
    /// With AutoReconnect, opening happens on a monitor thread and this call returns at once, so
    /// the port may not yet be open when it returns.
    /// </summary>
    public void Start(string port, IDataCollection dataCollection, COMSettings com)
    {
        if (!AutoReconnect)
        {
            _Start(port, dataCollection, com);
        }
        else
        {
            var t = new Thread(
                () =>
                {
                    // Cleared when the monitor starts. Dispose sets it so the loop ends after the
                    // current attempt.
                    _stopRequested = false;
                    while(true)
                    {
                        try
                        {
                            _Start(port, dataCollection, com);
                            while ( _started )
                            {
                                try
                                {
                                    // Reading DsrHolding on a device that has gone away throws.
                                    // That is treated as a disconnect: _Stop ends the inner loop,
                                    // and the outer loop reopens the port after 100 ms.
                                    bool dh = _port.DsrHolding;
                                }
                                catch (ThreadAbortException) { return; }
                                catch
                                {
                                    _Stop();
                                }
                                Thread.Sleep(10);
                            }
                            Thread.Sleep(100);
                        }
                        catch ( ThreadAbortException ) { break; }
                        catch
                        {
                            Thread.Sleep(100);
                        }

                        // Both flags are checked only after an attempt ends, so clearing
                        // AutoReconnect does not close a port that is still open.
                        if (!AutoReconnect )
                            break;
                        if( _stopRequested )
                            break;
                    }
                }) { Name = port+":Monitor" };
            t.Start();
        }
    }

    private void _Start(string port, IDataCollection dataCollection, COMSettings com)
    {
        try
        {
            DataCollection = dataCollection;
            // DataCollection is set before this check, so calling _Start on an open port only
            // swaps the collection.
            if (_started)
                return;
            _port = new SerialPort(port);
            _port.WriteBufferSize = 4096;
            _port.WriteTimeout = com.WriteTimeout;
            _port.DataReceived += DataReceived;
            _port.ErrorReceived += _sp_ErrorReceived;
            
            _port.BaudRate = com.Baudrate;
            _port.Open();
            _port.BaseStream.Flush();
            // RxTout writes to _port, so it must come after the port is created; it also sets the
            // queue thread's idle wait.
            RxTout = com.ReadTimeout;

            _port.DataBits = com.Databits;
            _port.Parity = com.Parity;
            _port.StopBits = com.Stopbits;
            // Leaves the transmitter off between sends when a TX-enable mode drives RTS.
            DisableTX();
            frameSplitter = com.FrameSplitter;



            _started = true;
            // Started fires before DTR is raised.
            Started?.Invoke(this);
            if (com.SetDTR)
                _port.DtrEnable = true;
        }
        catch (ThreadAbortException) { throw; }
        catch (Exception ex)
        {
            // Open failures are not rethrown. Callers see them only through _started and the
            // missing Started event.
            System.Diagnostics.Debug.Print(ex.Message);

            _started = false;
        }
    }

    public void SetReadTimeout(int ms)
    {
        _port.ReadTimeout = ms;
    }

    public event Action<SerPort> Started;
    public event Action<SerPort> Stopped;
   
    private void _sp_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {

    }

    private void DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (e.EventType == SerialData.Chars)
        {
            if (_disposed)  // unusualy case
                Thread.CurrentThread.Name = "StaleDataRecvd";
            var frame = rxFrame;
            var state = rxState;
            while (true)
            {
                
                // After Dispose, the handler returns without reading.
                if (_disposed)
                    return;
                byte[] bb= null;
                try
                {
                    // Reads whatever is buffered, chunk by chunk, until the buffer is empty, so
                    // one event can yield several chunks.
                    var bytesToRead = _port.BytesToRead;

                    if (bytesToRead == 0)
                        break;
                    bb = new byte[bytesToRead];
                    var readed = _port.Read(bb, 0, bytesToRead);
                    if (readed == 0)
                        break;
                }
                catch( Exception ex)
                {
                    System.Diagnostics.Debug.Print(ex.Message);
                    break;
                }


                Logger.LogAdd( bb);

                if (frameSplitter != null)
                {
                    var fs = frameSplitter.Parse(bb);
                    if (fs != null)
                    {
                        foreach (var f in fs)
                            Append(f);
                    }
                }
                else
                {
                    foreach (var by in bb)
                    {
                        // Example: with _packetLen 0 and 100 bytes in one event, frames of 40, 40
                        // and 20 bytes are queued. The last one comes from the leftover flush at
                        // the end of the event.
                        if (_packetLen == 0)
                        {
                            frame.Add((byte)(by & 0xff));
                            if (frame.Count >= MaxPacketLen)
                            {
                                Append(frame);
                                // A new list is needed because _q still holds the queued one until
                                // the queue thread copies it.
                                frame = new List<byte>();
                            }
                        }
                        else if (state == 1)
                        {
                            // State 0 waits for 0x55. State 1 needs 0xAA next, or falls back to 0.
                            // State 2 collects payload. Header bytes are not stored.
                            if (by == 0xAA)
                                state++;
                            else state = 0;
                        }
                        else if (state == 0)
                        {
                            if (by == 0x55)
                                state++;
                        }
                        else
                        {
                            frame.Add((byte)(by & 0xff));
                            // Example with _packetLen 3: the bytes 55 AA 01 02 03 queue {01 02 03}
                            // and return to state 0. Bytes that arrive before a header are
                            // dropped.
                            if (_packetLen > 0 && frame.Count == _packetLen)
                            {
                                Append(frame);
                                frame = new List<byte>();
                                state = 0;
                            }
                        }
                    }
                }
            }
            // In fixed-length mode a partial packet stays in rxFrame for the next event instead.
            if (frame.Count > 0 && _packetLen == 0)
            {
                Append(frame);
                frame = new List<byte>();
            }
            rxFrame = frame;
            rxState = state;
        }
    }

    /// <summary>
    /// Set wakes the queue thread immediately instead of leaving it to wait out rxTout.
    /// </summary>
    private void Append(IEnumerable<byte> bb)
    {
        Logger.LogFinish(false);
        lock (_qLock)
        {
            _q.Enqueue(bb);
        }
        _qe.Set();

    }

    public void Stop()
    {
        Dispose();
    }

    /// <summary>
    /// Leaves the queue thread and the reconnect flags alone, so the monitor thread can use it to
    /// drop a dead connection and reopen.
    /// </summary>
    public void _Stop()
    {
        if( !_started )
            return;
        _port.Close();

        _started = false;
        Stopped?.Invoke(this);
    }

    /// <summary>
    /// Order matters: _disposed must be set before _qe.Set so that the woken queue thread sees it
    /// and exits, which lets Join return. All exceptions are swallowed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _disposed = true;
            _stopRequested = true;
            _Stop();
            _qe.Set();
            _t.Join();
        }
        catch
        {
        }        
    }

    /// <summary>
    /// With RTS_INV, RTS is driven low while sending and high otherwise.
    /// </summary>
    void EnableTX()
    {
        if (TXEnableMode == TXENMode.None)
            return;
        switch (TXEnableMode)
        {
            case TXENMode.RTS_INV: _port.RtsEnable = false; System.Diagnostics.Debug.Print("Enable"); break;
        }
    }

    void DisableTX()
    {
        if (TXEnableMode == TXENMode.None)
            return;
        switch (TXEnableMode)
        {
            case TXENMode.RTS_INV: _port.RtsEnable = true; System.Diagnostics.Debug.Print("Disable"); break;
        }
    }

    public class SerportNotStartedException : Exception
    {
        public SerportNotStartedException() { }
    }

    /// <summary>
    /// Waits until the output buffer is empty so that DisableTX runs only after the driver has
    /// taken every byte. Write errors and timeouts are swallowed.
    /// </summary>
    public void Send(byte[] bytes)
    {
        if (!_started)
            throw new SerportNotStartedException();

        EnableTX();
        try
        {
            _port.Write(bytes, 0, bytes.Length);
            while (_port.BytesToWrite > 0) Thread.Sleep(1);
        }
        catch( ThreadAbortException ) { throw; }
        catch
        {
        }
        DisableTX();
    }

    internal bool IsRunning()
    {
        // Refreshes _started from the port. Throws NullReferenceException if no Start has created
        // a port yet.
        _started = _port.IsOpen;
        return _started;
    }

    /// <summary>
    /// Writes directly, without Send's started check, TX control or error handling.
    /// </summary>
    internal void Write(byte[] b, int i, int l)
    {
        _port.Write(b, i, l);
    }

    internal SerialPort GetBasePort()
    {
        return _port;
    }
    #endregion
}
