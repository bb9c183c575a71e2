using System;

/// <summary>
/// This machine's serial, and the hiding of the licence record and bl.cfg.
/// </summary>
public static class HD
{
    public static string GetIntSno()
    {
        throw new NotImplementedException("HD: the licence issue");
    }

    public static string Enc(string s)
    {
        throw new NotImplementedException("HD: the licence issue");
    }

    public static string Dec(string s)
    {
        throw new NotImplementedException("HD: the licence issue");
    }

    public static byte[] EncDec(byte[] b)
    {
        throw new NotImplementedException("HD: the licence issue");
    }
}
