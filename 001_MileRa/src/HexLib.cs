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
}
