/*
 * Pushes a firmware file to a device over an ICOMM link on a background thread. Start checks the
 * file and a busy flag, then the thread installs OnData and OnLog handlers, starts the link and
 * waits until it is active. It then runs a begin, block-by-block write, commit and reset sequence.
 * Each command is answered through OnData, which stores the parsed reply in a shared variable and
 * signals an event that the thread waits on. The log callback's second argument here is 0 for
 * status, -1 for traffic, -2 for errors, or a percentage while writing.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;

namespace MileRa.WLOBD
{
    class OTA
    {
        ICOMM comm = null;
        Action<string, int> logCB;
        /// <summary>
        /// Set just before the worker starts and cleared only on the worker's success and failure
        /// exits, so a second Start during a transfer returns without effect.
        /// </summary>
        bool busy = false;

        public OTA(Action<string, int> logCB)
        {
            this.logCB = logCB;
        }

        /// <summary>
        /// Returns at once, and the transfer runs on the "OTA" thread. The link given here replaces
        /// the stored one even when the file turns out to be missing.
        /// </summary>
        public void Start(ICOMM comm, string file)
        {
            if (busy)
                return;

            this.comm = comm;

            if (!File.Exists(file))
            { 
                logCB("OTA File not exist", 0);
                return;
            }

            // Reports the file's age via GetFileTime before the transfer begins.
            logCB("File modified: " + GetFileTime(file), 0);

            busy = true;
            Thread t = new Thread(() =>
            {
                AutoResetEvent ev = new AutoResetEvent(false);

                string[] sArgs = Environment.GetCommandLineArgs();

                Cmd res = null;

                // Runs on the link's receive side. An invalid parse still replaces res but does
                // not signal, so the thread keeps waiting for a valid reply or its timeout.
                comm.OnData = (b, l) =>
                {
                    logCB("DataRx: " + HexLib.GetHexString(b, l), -1);

                    res = new Cmd(b);
                    if (res.IsValid)
                        ev.Set();
                    return null;
                };

                comm.OnLog = (s) =>
                {
                    logCB(s, -1);
                };

                comm.Start(true);

                // Starting at 1, the loop body runs once, so each continue below falls through to
                // "OTA Failed".
                int retries = 1;
                while (retries-- > 0)
                {
                    logCB("Waiting for Device", 0);

                    while (!comm.Active) Thread.Sleep(100);

                    logCB("OTA Begin", 0);

                    Cmd cmd = new Cmd(Cmd.CMD_OTA_BEGIN);

                    // Clears any leftover signal so that only a reply to this begin command ends
                    // the wait.
                    ev.Reset();
                    byte[] ba = cmd.GetCmdBytes();

                    logCB("DataTx: " + HexLib.GetHexString(ba), -1);
                    if (!comm.Send(ba, 8000))
                    {
                        Thread.Sleep(10);
                        logCB("Comm closed", -2);
                        continue;
                    }
                    if (!ev.WaitOne(8000))
                    {
                        logCB("Time out1", -2);
                        continue;
                    }

                    if (!res.IsValid || res.Len == 0)
                    {
                        logCB("Invalid resp1", -2);
                        continue;
                    }

                    // A first payload byte of 0x00 lets each step proceed; any other value is
                    // logged as an error.
                    if (res.Payload[0] != 0x00)
                    {
                        logCB("Error resp1: " + res.Payload[0], -2);
                        continue;
                    }

                    logCB("OTA Write", 0);
                    cmd.CmdId = Cmd.CMD_OTA_WRITE;

                    // Each read fills at most MaxTxBlockLen bytes (213 on the serial link), and
                    // each block is sent as one write command. A zero-byte read means the whole
                    // file has been sent and sets flenOK.
                    FileStream fs = File.OpenRead(file);

                    long flen = fs.Length;

                    int p = 0;
                    bool flenOK = false;
                    while (true)
                    {
                        int bl = comm.MaxTxBlockLen;
                        byte[] bb = new byte[bl];

                        int bll = fs.Read(bb, 0, bl);

                        if (bll == 0)
                        {
                            flenOK = true;
                            break;
                        }

                        p += bll;

                        cmd.CopyPayload(bb, bll);

                        byte[] cb = cmd.GetCmdBytes();

                        // The percentage uses long division by the file length: 426 of 1000 bytes
                        // reports 42. An empty file never reaches this line, since its first read
                        // returns 0.
                        logCB("Writing:" + ICmd.GSeq.ToString("X02") + " " + p.ToString() + "/" + flen.ToString(), (int)((p * 100) / flen));

                        bool failed = false;
                        while (true)
                        {
                            comm.Send(cb, 2000);

                            if (!ev.WaitOne(5000))
                            {
                                Logger.LogFinish(false);
                                logCB("Time out2", -2);
                                failed = true;
                                break;
                            }

                            if (!res.IsValid || res.Len == 0)
                            {
                                logCB("Invalid resp2", -2);
                                failed = true;
                                break;
                            }

                            // A reply of 0x55 asks for the same block again. The identical bytes
                            // are resent after a 1 s pause, with no limit on repeats.
                            if (res.Payload[0] != 0x55)
                                break;

                            logCB("Retry", -1);

                            Thread.Sleep(1000);
                        }

                        if (failed)
                            break;

                        // Any other nonzero code stops the write while flenOK is still false, so
                        // the commit is skipped.
                        if (res.Payload[0] != 0x00)
                        {
                            logCB("Error resp2: " + res.Payload[0], -2);
                            break;
                        }
                    }

                    fs.Close();

                    if (!flenOK)
                        continue;

                    logCB("OTA Commit", 100);

                    // The commit reuses the same Cmd object with a new CmdId and is acknowledged
                    // like the other steps, with 0x00 meaning success.
                    cmd.CmdId = Cmd.CMD_OTA_FINISH;

                    comm.Send(cmd.GetCmdBytes());

                    if (!ev.WaitOne(5000))
                    {
                        Logger.LogFinish(false);
                        logCB("Time out3", -2);
                        continue;
                    }

                    if (!res.IsValid || res.Len == 0)
                    {
                        logCB("Invalid resp3", -2);
                        continue;
                    }

                    if (res.Payload[0] != 0x00)
                    {
                        logCB("Error resp3: " + res.Payload[0], -2);
                        continue;
                    }

                    logCB("OTA Success, Rebooting...", 100);

                    // The payload is cleared so the reset goes out without data. Its reply is not
                    // awaited; only a 100 ms pause comes before the link is stopped.
                    cmd.CmdId = Cmd.CMD_RESET;
                    cmd.Payload = null;
                    comm.Send(cmd.GetCmdBytes());

                    Thread.Sleep(100);

                    comm.Stop();

                    busy = false;

                    return;
                }

                logCB("OTA Failed", -2);
                comm.Stop();
                busy = false;

            })
            { Name = "OTA" };
            t.Start();
        }

        /// <summary>
        /// Formats the file's age in the first unit whose limit it is under, rounded by the "0"
        /// format. 130 s gives "2 minutes ago", while 59.6 s stays in the seconds branch and prints
        /// "60 seconds ago".
        /// </summary>
        private string GetFileTime(string file)
        {
            TimeSpan ts = DateTime.Now - File.GetLastWriteTime(file);

            if (ts.TotalSeconds < 60)
                return ts.TotalSeconds.ToString("0") + " seconds ago";

            if (ts.TotalMinutes < 60)
                return ts.TotalMinutes.ToString("0") + " minutes ago";

            if (ts.TotalHours < 24)
                return ts.TotalHours.ToString("0") + " hours ago";

            return ts.TotalDays.ToString("0") + " days ago";
        }
    }
}
