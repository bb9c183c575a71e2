/*
 * Gathers the app's start-up services: a debug log that turns on only when a marker file exists, a
 * shared updater and licence created on first use, a single-instance guard built on a named global
 * mutex, and the start routine that ties them together. CheckUpdates is meant to run at start: it
 * claims the mutex and ends the process if another instance holds it. It then starts a background
 * thread that runs the update check and afterwards polls a shared setting, so a second launch can
 * ask this one to come forward. ImageViewModel is a small bindable holder of an image URL.
 */
using Dalverel.AutoUpdate;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows;
using System.Threading;
using System.Security.Principal;
using System.Dynamic;

public static class APP
{
    public static string Title = "BELRALIA Diag v1.0.1";

    public static void Log(String s)
    {
        switch (logState)
        {
            // On the first call only, whether the fixed debug file exists decides if logging is on
            // (state 2) or off (state 1) for the rest of the run; the message passed on that first
            // call is not written.
            case 0:
                logFile = "c:\\temp\\evdiag-hw-dbg.txt";
                logState = (File.Exists(logFile)) ? 2 : 1;
                logFile = "c:\\temp\\evdiag-hw-dbg-" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".log";
                break;
            case 1: return;
            default:
                if (s.StartsWith("Tx")) Debug.Print("");
                // Appends are serialised by locking on the path string, so log calls from several
                // threads do not interleave.
                lock (logFile) { File.AppendAllText(logFile, DateTime.Now.ToString("O") + ": " + s + Environment.NewLine); }
                break;
        }
    }

    /// <summary>
    /// 0 means not yet decided, 1 means logging is off, and any other value means every call writes
    /// to logFile.
    /// </summary>
    static int logState = 0;
    static String logFile = "";

    /// <summary>
    /// Guards the lazy creation in Updater, so concurrent first reads share one instance.
    /// </summary>
    static readonly object updGate = new object();
    static AndrUpdater updater;

    /// <summary>
    /// The updater the start made in CheckUpdates, or one made at the first use when the start
    /// made none.
    /// </summary>
    public static AndrUpdater Updater
    {
        get
        {
            lock (updGate)
                return updater ??= new AndrUpdater(new BlCfg());
        }
    }

    /// <summary>
    /// The licence the updater holds (its LocalLic; its Name and Company name the user in Record
    /// and Report). A server that refuses gives an expired licence with no name.
    /// </summary>
    public static Lic Lic => Updater.LocalLic ?? new Lic();

    /// <summary>
    /// The app's start: one instance only (a second one asks the first to come forward and ends),
    /// the update check against the update server, and the bring-to-front watch. w answers
    /// GetUpdateConfirmation() (asks the user) and BTF() (brings the window forward).
    /// </summary>
    public static void CheckUpdates(dynamic w)
    {
        // The SIMutexx constructor records whether this process created the name; the instance is
        // also kept for Release.
        SIMutex.CreateNewMutex("SyriNo");
        if (SIMutex.IsOtherInstanceRunning)
        {
            // The settings flag is the only channel to the running instance; its watch thread sees
            // it within about a second.
            SettingsManager.Default.SaveSetting("BringToFront", 1);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return;
        }

        var upd = Updater;
        var ver = upd.LocalVersion?.Split('.');
        if (ver?.Length == 4) Title += "." + ver[3];

        // Start a background thread for the auto-update check
        new System.Threading.Thread(() =>
        {
            // The check runs on this background thread so start-up does not wait for it; progress
            // events are ignored.
            if (upd.CheckUpdate(e => { }) == Result.NewVersion)
            {
                if (w.GetUpdateConfirmation())
                {
                    // Disposes every registered mutex before the updater starts.
                    SIMutex.Release();
                    // Appending "/../" to the assembly path drops its file name, so
                    // C:\App\Diag.dll/../ECUDiagAutoUpdate.exe resolves to
                    // C:\App\ECUDiagAutoUpdate.exe.
                    var updtFile = Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location + "/../ECUDiagAutoUpdate.exe");
                    if (File.Exists(updtFile))
                        System.Diagnostics.Process.Start(updtFile);
                    // The process ends whether or not the updater file was found.
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    return;
                }
            }

            // Runs for the life of the process; IsBackground keeps this thread from holding the
            // process open.
            while (true)
            {
                System.Threading.Thread.Sleep(1000);
                int btf = SettingsManager.Default.GetSetting("BringToFront", 0);
                if (btf == 1)
                {
                    // The flag is reset before BTF is called, so one request brings the window
                    // forward once.
                    SettingsManager.Default.SaveSetting("BringToFront", 0);
                    w.BTF();
                }
            }
        }) { Name = "BTFMonitor", IsBackground = true }.Start();
    }

    internal static void ShowErr(string v)
    {
    }
}

public class AppExitException : Exception
{
    public AppExitException(string message) : base(message) { }
}

public class ImageViewModel : INotifyPropertyChanged
{
    private string? imageUrl;

    public string ImageUrl
    {
        get => imageUrl;
        set
        {
            // The event is raised only on a real change; CallerMemberName fills in "ImageUrl" when
            // called from this setter.
            if (imageUrl != value)
            {
                imageUrl = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Every mutex from CreateNewMutex goes into _list so Release can dispose them all, while _inst is
/// the current one used by the instance check.
/// </summary>
public static class SIMutex
{
    static SIMutexx _inst = null;
    static List<SIMutexx> _list = new List<SIMutexx>();
    public static SIMutexx CreateNewMutex(String mutexName)
    {
        _inst = new SIMutexx(mutexName);
        _list.Add(_inst);
        return _inst;
    }

    public static bool IsMutexExisting(string mutexName)
    {
        try
        {
            // Opening succeeds only if some process has created the name; the ReleaseMutex error
            // when this thread is not the owner is swallowed.
            var mtx = Mutex.OpenExisting(@"Global\" + mutexName);
            try { mtx.ReleaseMutex(); } catch { }
            return true;
        }
        catch { return false; }

    }

    public static void Init(String fingerPrint = "")
    {
        // Does nothing when a mutex is already current; a mutex made here is not added to _list,
        // so Release does not dispose it.
        if (_inst != null) return;
        _inst = new SIMutexx(fingerPrint);
    }

    public static void Release()
    {
        foreach (var m in _list) m.Dispose();
    }


    public static void Remove(String fingerPrint = "")
    {
        if (_inst == null) return;
        _inst.Dispose();
        _inst = null;
    }

    public static bool IsOtherInstanceRunning
    {
        get
        {
            // With no current mutex, one is made from the calling assembly's path, so reading this
            // property claims that name.
            if (_inst == null) _inst = new SIMutexx("");
            return !_inst.IsNoOtherInstanceRunning;
        }
    }

    public class SIMutexx : IDisposable
    {
        private bool _disposed;
        private readonly bool _isNoOtherInstanceRunning;
        private readonly Mutex _singleInstanceMutex;

        public bool IsNoOtherInstanceRunning
        {
            get { return _isNoOtherInstanceRunning; }
        }

        public SIMutexx(String fingerPrint = "")
        {
            if (fingerPrint == "")
            {
                // Backslashes and colons are stripped from the path, so C:\App\Diag.exe becomes
                // "CAppDiag.exe" after the Global\ prefix.
                fingerPrint = Assembly.GetCallingAssembly().Location.Replace("\\", "");
                fingerPrint = fingerPrint.Replace(":", "");
            }
            // A false createdNew means another process already holds the name, and this one is not
            // granted ownership.
            _singleInstanceMutex = new Mutex(true, @"Global\" + fingerPrint, out _isNoOtherInstanceRunning);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Close()
        {
            ThrowIfDisposed();
            _singleInstanceMutex.Close();
        }

        private void Dispose(bool disposing)
        {
            if (_disposed) return;

            // _disposed is set only after Close, so a second Dispose returns early rather than
            // reaching ThrowIfDisposed.
            if (disposing)
                Close();

            _disposed = true;
        }

        public void ThrowIfDisposed()
        {
            if (!_disposed)
                return;

            throw new ObjectDisposedException(GetType().Name);
        }
    }
}
