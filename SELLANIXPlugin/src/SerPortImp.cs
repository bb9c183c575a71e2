using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The serial port as SerComm uses it: a SerPort that keeps the frames its splitter cuts for
/// GetFrames, setting WaitforRecv on each.
/// </summary>
class SerPortImp : SerPort, IDataCollection
{
    List<byte[]> frames = new List<byte[]>();

    public AutoResetEvent WaitforRecv = new AutoResetEvent(false);
    public new Action<SerPort> Started;
    public new Action<SerPort> Stopped;
    public event Action<IDataCollection> Changed;

    public SerPortImp()
    {
        base.Started += s => Started?.Invoke(s);
        base.Stopped += s => Stopped?.Invoke(s);
    }

    public new bool IsRunning => base.IsRunning();

    public void Start(string port, COMSettings com)
    {
        Start(port, this, com);
    }

    public void Add(byte[] bytes)
    {
        lock (frames)
            frames.Add(bytes);
        WaitforRecv.Set();
        Changed?.Invoke(this);
    }

    public object GetData()
    {
        return GetFrames();
    }

    /// <summary>
    /// The frames received since the last call, or null when none came.
    /// </summary>
    public List<byte[]> GetFrames()
    {
        lock (frames)
        {
            if (frames.Count == 0)
                return null;
            List<byte[]> f = frames;
            frames = new List<byte[]>();
            return f;
        }
    }
}
