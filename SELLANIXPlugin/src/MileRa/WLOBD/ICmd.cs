namespace MileRa.WLOBD;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A command to the adapter. Its frame is 3C CmdId Seq LenLo LenHi payload CS 3E, CS being the
/// low byte of the sum of every byte before it.
/// </summary>
public abstract class ICmd
{
    /// <summary>
    /// The sequence number of the last frame made.
    /// </summary>
    public static byte GSeq;

    public byte CmdId;
    public byte[] Payload;

    protected ICmd(byte cmdId)
    {
        CmdId = cmdId;
    }

    protected abstract byte[] GetPayloadBytes();

    /// <summary>
    /// The frame, numbered seq, or the next GSeq when seq is 0.
    /// </summary>
    public byte[] GetCmdBytes(int seq = 0)
    {
        byte[] p = GetPayloadBytes() ?? new byte[0];
        List<byte> f = new List<byte> { 0x3C, CmdId, seq == 0 ? ++GSeq : (byte)seq, (byte)p.Length, (byte)(p.Length >> 8) };
        f.AddRange(p);
        f.Add(GetCS(f));
        f.Add(0x3E);
        return f.ToArray();
    }

    /// <summary>
    /// The low byte of the sum of b: the frame checksum, and the K-Line one.
    /// </summary>
    public static byte GetCS(IEnumerable<byte> b)
    {
        return (byte)b.Sum(x => x);
    }
}
