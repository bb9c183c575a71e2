using System.Collections.Generic;

/// <summary>
/// Raw serial traffic for the debug output: bytes are added as they come, and each finished
/// frame is printed as one line.
/// </summary>
public static class Logger
{
    static List<byte> buf = new List<byte>();

    public static void LogAdd(byte[] b)
    {
        if (b == null)
            return;
        lock (buf)
            buf.AddRange(b);
    }

    public static void LogFinish(bool tx)
    {
        lock (buf)
        {
            if (buf.Count > 0)
                System.Diagnostics.Debug.Print((tx ? "Tx: " : "Rx: ") + HexLib.GetHexString(buf));
            buf.Clear();
        }
    }
}
