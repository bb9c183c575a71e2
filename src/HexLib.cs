using System.Collections.Generic;

/// <summary>
/// Hex helpers shared by the program and its plug-ins.
/// </summary>
public static class HexLib
{
    /// <summary>len bytes of b from start, as "XX XX ..." text.</summary>
    public static string GetHexString(IEnumerable<byte> b, int start, int len)
    {
        return MileRa.Activity.IRoutine.GetHexString(b, len, start);
    }

    /// <summary>The first len bytes of b, as "XX XX ..." text.</summary>
    public static string GetHexString(IEnumerable<byte> b, int len = int.MaxValue)
    {
        return MileRa.Activity.IRoutine.GetHexString(b, len);
    }

    /// <summary>The bytes of hex text such as "10 03" or "1003".</summary>
    public static byte[] GetHexBytes(string s)
    {
        if (s == null)
            return null;
        s = s.Replace(" ", "");
        byte[] b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++)
            b[i] = byte.Parse(s.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
        return b;
    }

    /// <summary>Hex text ("C0", "$C0", "0xC0") as a number.</summary>
    public static int ParseInt(string s)
    {
        s = s.Trim().TrimStart('$');
        if (s.StartsWith("0x") || s.StartsWith("0X"))
            s = s.Substring(2);
        return int.Parse(s, System.Globalization.NumberStyles.HexNumber);
    }

    public static byte[] GetBytesU16LE(uint v)
    {
        return new byte[] { (byte)v, (byte)(v >> 8) };
    }

    public static byte[] GetBytesU32LE(uint v)
    {
        return new byte[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
    }

    public static uint ParseU32LE(byte[] b, int i)
    {
        return (uint)(b[i] | b[i + 1] << 8 | b[i + 2] << 16 | b[i + 3] << 24);
    }
}
