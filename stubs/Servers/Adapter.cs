// Stand-in for the SELLANIX VCI adapter on Wi-Fi (the device the plug-in SELLANIXPlugin talks to): a
// TCP server on 127.0.0.1 speaking the adapter's side of the frame protocol of SELLANIXPlugin Cmd.cs,
// 3C CmdId Seq LenLo LenHi payload CS 3E (CS: low byte of the sum of the bytes before it). Every
// command is answered with its CmdId and Seq and the status 0 (done); READ_VER with the version
// text. The ECUs behind it answer as the program's Demo simulator does (MileRa.Sim.DemoSim), one
// on CAN and one on K-Line:
// - CAN_WR_BLK / CAN_WRITE (type, id, length, 8-byte ISO-TP frames): the request goes to the CAN
//   ECU, its reply comes back as CAN_DATA frames (type, id, 8, data), single or first and
//   consecutive frames, on the id the request's type names (type >> 3);
// - KL_SENDRCV (min length, wait, complete, length, K-Line frame): the answer holds the status
//   and then the K-Line ECU's reply frame.
using System.Net;
using System.Net.Sockets;
using MileRa.Sim;

namespace Servers;

public class Adapter : IStandIn
{
    public const int DefaultPort = 5182;
    public const string Version = "SIM 1.0";

    TcpListener listener;
    readonly DemoSim can = new DemoSim();
    readonly DemoSim kl = new DemoSim { KLine = true };

    public Adapter(int port = DefaultPort) => Port = port;

    public string Name => "SELLANIX adapter";
    public int Port { get; private set; }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var l = listener;
        new Thread(() => Accept(l)) { IsBackground = true, Name = "Adapter" }.Start();
    }

    public void Dispose()
    {
        var l = listener;
        listener = null;
        l?.Stop();
    }

    void Accept(TcpListener l)
    {
        try
        {
            while (true)
            {
                var c = l.AcceptTcpClient();
                new Thread(() => Serve(c)) { IsBackground = true, Name = "AdapterClient" }.Start();
            }
        }
        catch (Exception) when (listener != l)
        {
            // stopped
        }
    }

    void Serve(TcpClient c)
    {
        var rx = new List<byte>();
        var b = new byte[4096];
        try
        {
            using (c)
            {
                var s = c.GetStream();
                int n;
                while ((n = s.Read(b, 0, b.Length)) > 0)
                {
                    rx.AddRange(b.Take(n));
                    while (rx.Count >= 7)
                    {
                        int st = rx.IndexOf(0x3C);
                        rx.RemoveRange(0, st < 0 ? rx.Count : st);
                        if (rx.Count < 7 || rx.Count < rx[3] + rx[4] * 256 + 7)
                            break;
                        int len = rx[3] + rx[4] * 256;
                        byte[] f = rx.GetRange(0, len + 7).ToArray();
                        rx.RemoveRange(0, len + 7);
                        if (f[len + 6] == 0x3E && f[len + 5] == (byte)f.Take(len + 5).Sum(x => x))
                            foreach (var a in Answer(f[1], f[2], f.Skip(5).Take(len).ToArray()))
                                s.Write(a);
                    }
                }
            }
        }
        catch (Exception)
        {
            // the plug-in went away
        }
    }

    public static byte[] Frame(byte id, byte seq, IEnumerable<byte> payload)
    {
        var f = new List<byte> { 0x3C, id, seq };
        var p = payload.ToArray();
        f.Add((byte)p.Length);
        f.Add((byte)(p.Length >> 8));
        f.AddRange(p);
        f.Add((byte)f.Sum(x => x));
        f.Add(0x3E);
        return f.ToArray();
    }

    byte dataSeq;

    IEnumerable<byte[]> Answer(byte id, byte seq, byte[] p)
    {
        switch (id)
        {
            case 9: // READ_VER
                yield return Frame(id, seq, System.Text.Encoding.ASCII.GetBytes(Version));
                break;
            case 5: // CAN_WRITE
            case 14: // CAN_WR_BLK
                yield return Frame(id, seq, new byte[] { 0 });
                uint rxId = BitConverter.ToUInt32(p, 0) >> 3;
                byte[] rsp = can.GetResponse(IsoTpIn(p.Skip(9).ToArray()));
                if (rsp == null)
                    break;
                rsp = rsp[0] == 255 ? rsp.Skip(3).ToArray() : rsp.Skip(1).ToArray();
                foreach (var cf in IsoTpOut(rsp))
                    yield return Frame(7, ++dataSeq, BitConverter.GetBytes(0u).Concat(BitConverter.GetBytes(rxId)).Append((byte)8).Concat(cf));
                break;
            case 11: // KL_SENDRCV
                byte[] tx = p.Skip(8).Take(p[6] + p[7] * 256).ToArray();
                int n = tx[0] & 0x3F, off = n == 0 ? 4 : 3;
                if (n == 0)
                    n = tx[3];
                yield return Frame(id, seq, new byte[] { 0 }.Concat(kl.GetResponse(tx.Skip(off).Take(n).ToArray()) ?? new byte[0]));
                break;
            default: // CAN_BEGIN, KL_BEGIN, the stops...
                yield return Frame(id, seq, new byte[] { 0 });
                break;
        }
    }

    /// <summary>
    /// The request carried by ISO-TP frames of 8 bytes, framed as the Demo simulator reads it: its
    /// length, then the bytes.
    /// </summary>
    static byte[] IsoTpIn(byte[] d)
    {
        if ((d[0] & 0xF0) != 0x10)
            return d.Skip(1).Take(d[0] & 0x0F).Prepend((byte)(d[0] & 0x0F)).ToArray();
        int len = ((d[0] & 0x0F) << 8) | d[1];
        var r = d.Skip(2).Take(6).ToList();
        for (int i = 8; i < d.Length; i += 8)
            r.AddRange(d.Skip(i + 1).Take(7));
        return r.Take(len).Prepend((byte)len).ToArray();
    }

    /// <summary>
    /// The reply as ISO-TP frames of 8 bytes: one single frame, or a first frame and consecutive
    /// frames.
    /// </summary>
    static IEnumerable<byte[]> IsoTpOut(byte[] r)
    {
        if (r.Length < 8)
        {
            yield return r.Prepend((byte)r.Length).Concat(new byte[7 - r.Length]).ToArray();
            yield break;
        }
        yield return new[] { (byte)(0x10 | (r.Length >> 8)), (byte)r.Length }.Concat(r.Take(6)).ToArray();
        for (int i = 6, sn = 1; i < r.Length; i += 7, sn++)
        {
            var c = r.Skip(i).Take(7).Prepend((byte)(0x20 | (sn & 0x0F))).ToList();
            c.AddRange(new byte[8 - c.Count]);
            yield return c.ToArray();
        }
    }
}
