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
}
