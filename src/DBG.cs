/*
 * Appends timestamped diagnostic lines to a fixed log file and keeps the latest exception in
 * LastEx. Whether logging is on is decided once, in the static constructor, and any failure is
 * swallowed so logging never throws to callers.
 */
using System;
using System.IO;

public static class DBG
{
    private static bool LogEnabled = false;
    private static string LogFile;

    static DBG()
    {
        try
        {
            LogFile = "c:\\temp\\app.log";

            // Logging turns on only if the file already exists; the class never creates it.
            LogEnabled = File.Exists(LogFile) ;
        }
        catch
        {

        }
    }

    private static object LogLock = new object();

    public static int Halt;

    public static Exception LastEx;

    public static void SetException(Exception ex)
    {
        LastEx = ex;
    }

    public static void LogEx(object module, Exception ex)
    {
        LastEx = ex;
        Log(module, "{0}", ex.GetType().ToString() + ": " + ex.Message + ": " + ex.StackTrace);
    }

    public static  void Log(object module, string format, params object [] args )
    {
        if ( ! LogEnabled )
            return;

        // The lock keeps lines written from concurrent threads whole.
        lock (LogLock)
        {
            try
            {
                string txt = DateTime.Now.ToString("O") + ": " + module.GetType().ToString() + ": " + string.Format(format, args) + Environment.NewLine;
                
                File.AppendAllText(LogFile, txt);
            }
            catch
            {

            }
        }
    }

}
