/*
 * Base updater that talks to the server through plain WebClient GETs under Cfg.BaseURL and keeps
 * the license state shared by the whole process in static fields. CheckUpdate loads the local and
 * server ver.json and index.json into the protected fields, and Startx, run by Start on its own
 * thread, relies on them to download each changed file and then record the new version locally.
 * GetLicStatus computes the license status once; xLoadLic checks the encoded 'Active' setting and
 * confirms it against the server through LoadSrvLicProc. AndrUpdater overrides CheckUpdate and
 * Start with WebLink-based versions.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;


namespace Dalverel.AutoUpdate
{
    public class xUpdater
    {
        /// <summary>
        /// Recreated by CheckUpdate and LoadSrvLic; Startx downloads with the client that
        /// CheckUpdate left behind.
        /// </summary>
        WebClient cli = null;
        public BlCfg Cfg;
        protected VerJson srvVer;
        protected FilesList srvList;
        protected FilesList locList;
        protected VerJson locVer;

        protected xUpdater() { }
        protected xUpdater(BlCfg cfg)
        {
            Cfg = cfg;
            string lvf = cfg.LocalPath + "/ver.json";
            locVer = new VerJson(lvf, null);
            LocalVersion = locVer.Ver;
        }

        public string LocalVersion { get; internal set; }
        public string ServerVersion { get; internal set; }

        /// <summary>
        /// Static: shared by every updater instance, by AndrUpdater's poll thread and by
        /// LoadSrvLicProc.
        /// </summary>
        public static Lic SrvLic;

        /// <summary>
        /// GETs BaseURL + '/lic/' + key and takes the license's ServerDate from the HTTP Date
        /// header rather than the body. Any failure except a thread abort is logged and returns
        /// false, and SrvLic may by then already hold a partly filled Lic.
        /// </summary>
        public bool LoadSrvLic(string key)
        {
            cli?.Dispose();
            cli = new WebClient {Credentials = Cfg.Cred};
            try
            {
                var uri = Cfg.BaseURL + "/lic/" + key;
                var s = cli.DownloadString(uri);

                var dt = cli.ResponseHeaders.Get("date");
                SrvLic = new Lic();
                SrvLic.ServerDate = DateTime.Parse(dt);
                SrvLic.ParseJson("", s);
                return true;
            }
            catch(ThreadAbortException){ throw; }
            catch (Exception ex)
            {
                BlCfg.LicLog("WebClient Err: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Caches the first result for the life of the process; Reading is visible only while
        /// LoadLic runs.
        /// </summary>
        static LicStat _LicStatus = LicStat.NoInit;
        public static LicStat GetLicStatus()
        {
            if (_LicStatus == LicStat.NoInit)
            {
                _LicStatus = LicStat.Reading;
                _LicStatus = LoadLic();
            }
            return _LicStatus;
        }

        static LicStat LoadSrvLicProc(bool async)
        {
            if (async)
            {
                // Async mode answers ValidLicense at once and does the real check on a foreground
                // thread; only the settings and statics that check writes survive.
                new Thread(delegate ()
                {
                    LoadSrvLicProc(false);
                })
                { Name = "LoadSrvLicProc" }.Start();
                return LicStat.ValidLicense;
            }
            
            try
            {
                string no = HD.GetIntSno();
                AndrUpdater up = new AndrUpdater();

                if (!up.LoadSrvLic(no))
                {
                    if (GetLocalLic().IsValid)
                    {
                        SettingsManager.Default.SaveSetting("Active", HD.Enc(GetLocalLic().Serialize(no)));
                    }
                    return LicStat.ErrLicense;
                }

                var lic = SrvLic;
                var today = DateTime.Today;
                // Compares calendar days only: a server date two or more days away from today
                // gives TampLicense, one day apart is accepted.
                if (Math.Abs((today - lic.ServerDate.Date).Days) > 1)
                {
                    BlCfg.LicLog("TampLicense check: " + DateTime.Now.ToString("O") + "<" + lic.ServerDate.ToString("O"));
                    return LicStat.TampLicense;
                }

                // Saved under 'Active' before the validity checks, so a license that is not yet
                // valid or already expired is stored as well.
                SettingsManager.Default.SaveSetting("Active", HD.Enc(lic.Serialize(no)));
                if (lic.ValidFrom > DateTime.Now)
                {
                    BlCfg.LicLog("SrvLic.ValidFrom check: " + DateTime.Now.ToString("O") + ">" + lic.ValidFrom.ToString("O"));
                    return LicStat.NoLicense;
                }
                // Also rejected when the license starts after the server's own date, independent
                // of the local clock.
                if (lic.ValidFrom > lic.ServerDate)
                {
                    BlCfg.LicLog("SrvLic.ValidFrom check2: " + lic.ValidFrom.ToString("O") + ">" + lic.ServerDate.ToString("O"));
                    return LicStat.NoLicense;
                }

                if (lic.ValidTill < DateTime.Now)
                {
                    BlCfg.LicLog("SrvLic.ValidTill check: " + lic.ValidTill.ToString("O") + "<" + DateTime.Now.ToString("O"));
                    return LicStat.ExpiredLicense;
                }

                // Only a license that passes every check becomes the shared local license.
                slocalLic = lic;
                return LicStat.ValidLicense;
            }
            catch(ThreadAbortException){ throw; }
            catch (Exception ex)
            {
                BlCfg.LicLog("exp: " + ex.Message);
            }
            return LicStat.ErrLicense;
        }

        static Lic slocalLic = null;
        /// <summary>
        /// Never returns null: an empty Lic stands in until LoadSrvLicProc stores one, and the same
        /// object is shared process-wide.
        /// </summary>
        public static Lic GetLocalLic()
        {
            if (slocalLic == null)
                slocalLic = new Lic();
            return slocalLic;
        }

        /// <summary>
        /// Builds a parameterless AndrUpdater, which loads or fetches the license and may start its
        /// poll thread, then maps LocalLic to a status: not valid first, then expired, else valid.
        /// </summary>
        private static LicStat LoadLic()
        {
            AndrUpdater up = new AndrUpdater();
            if (!up.LocalLic.IsValid)
                return LicStat.ErrLicense;
            if (up.LocalLic.Expired)
                return LicStat.ExpiredLicense;
            return LicStat.ValidLicense;
        }
        /// <summary>
        /// Checks the cached 'Active' license offline; the loop runs once, and each break falls
        /// through to a synchronous server check.
        /// </summary>
        private static LicStat xLoadLic()
        {
            while (true)//for break
            {
                try
                {
                    // Writes this machine's serial to lic.key next to the assembly; a failed write
                    // is ignored.
                    var p = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/lic.key";
                    string no = HD.GetIntSno();
                    try
                    {
                        File.WriteAllText(p, no);
                    }
                    catch { }

                    var t = SettingsManager.Default.GetSetting("Active", "");
                    if (t == "")
                    {
                        break;
                    }

                    t = HD.Dec(t);
                    var arr = t.Split('\t');

                    // The decoded record must hold exactly ten tab-separated fields, the first
                    // being this machine's serial.
                    if (arr.Length != 10)
                    {
                        BlCfg.LicLog("Split failed: " + t);
                        break;
                    }

                    if (no != arr[0])
                    {
                        BlCfg.LicLog("SerNo check failed: '" + no + "' <> " + t);
                        break;
                    }

                    if (!GetLocalLic().Parse(arr))
                    {
                        BlCfg.LicLog("Parse failed: " + t);
                        break;
                    }

                    // A clock set earlier than the recorded last run is rejected.
                    if (DateTime.Now < GetLocalLic().LastRun)
                    {
                        BlCfg.LicLog("Date Reverse: " + DateTime.Now.ToString("O") + " < " + GetLocalLic().LastRun.ToString("O"));
                        break;
                    }

                    if (DateTime.Now < GetLocalLic().ValidFrom)
                    {
                        BlCfg.LicLog("ValidFrom check: " + DateTime.Now.ToString("O") + " < " + GetLocalLic().ValidFrom.ToString("O"));
                        break;
                    }

                    if (DateTime.Now > GetLocalLic().ValidTill)
                    {
                        BlCfg.LicLog("ValidTill check: " + DateTime.Now.ToString("O") + " > " + GetLocalLic().ValidTill.ToString("O"));
                        break;
                    }

                    // A cached server date more than one day ahead of the local clock is rejected.
                    if ((GetLocalLic().ServerDate - DateTime.Now).TotalDays > 1.0)
                    {
                        BlCfg.LicLog("ServerDate check: " + DateTime.Now.ToString("O") + " < " + GetLocalLic().ServerDate.ToString("O"));
                        break;
                    }

                    // Fewer than WarningDays left gives ValidWarning, and a license still within
                    // OfflineTill gives ValidLicense; both start a background server refresh.
                    if ((GetLocalLic().ValidTill - DateTime.Now).TotalDays < BlCfg.WarningDays)
                    {
                        LoadSrvLicProc(true);
                        return LicStat.ValidWarning;
                    }
                    if (DateTime.Now <= GetLocalLic().OfflineTill)
                    {
                        LoadSrvLicProc(true);
                        return LicStat.ValidLicense;
                    }
                    // Past OfflineTill the local copy is not enough; the loop ends and the server
                    // is asked synchronously.
                    BlCfg.LicLog("OfflineTill check: " + DateTime.Now.ToString("O") + " > " + GetLocalLic().OfflineTill.ToString("O"));
                }
                catch (Exception ex)
                {
                    BlCfg.LicLog("ex: " + ex.Message);
                }
                break;
            }
            return LoadSrvLicProc(false);
        }

        /// <summary>
        /// Both versions start as 'NA', and LocalVersion is taken only when the local ver.json and
        /// index.json are both valid, so missing local files give NewVersion. BaseURL is joined to
        /// 'ver.json' with no separator and must end in '/'. Exceptions go to showErr and give
        /// NotReachable; invalid server data gives Invalid.
        /// </summary>
        public virtual Result CheckUpdate(Action<Exception> showErr)
        {
            LocalVersion = "NA";
            ServerVersion = "NA";

            var lif = Cfg.LocalPath + "/index.json";
            locList = new FilesList(lif, null);
            if (locVer.IsValid && locList.IsValid)
                LocalVersion = locVer.Ver;

            cli?.Dispose();
            cli = new WebClient {Credentials = Cfg.Cred};

            try
            {
                var r = cli.DownloadString(Cfg.BaseURL + "ver.json");
                srvVer = new VerJson(null, r);
                if (!srvVer.IsValid)
                    return Result.Invalid;

                var idx = cli.DownloadData(Cfg.BaseURL + srvVer.Dir + "/index.json");
                // A null result means the index was not encrypted, so the raw bytes are read as
                // text.
                var b2 = CRYPT.Dec(idx);
                r = b2 == null ? Encoding.ASCII.GetString(idx) : Encoding.ASCII.GetString(b2);

                srvList = new FilesList("", r);
                if (!srvList.IsValid)
                    return Result.Invalid;

                ServerVersion = srvVer.Ver;
                return ServerVersion == LocalVersion ? Result.SameVersion : Result.NewVersion;
            }
            catch (Exception ex)
            {
                showErr?.Invoke(ex);
            }
            return Result.NotReachable;
        }

        /// <summary>
        /// Runs Startx on a foreground thread named Updater and passes its result to res; showErr
        /// only reaches CheckUpdate.
        /// </summary>
        internal virtual void Start(Action<int> prog, Func<string, bool> conf, Action<Exception> showErr, Action<bool> res)
        {
            new Thread(delegate ()
            {
                var r = Startx(prog, conf, showErr);
                res(r);
            })
            { Name = "Updater" }.Start();
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            var root = Path.GetFullPath(baseDir + "/");
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the fields and client that CheckUpdate fills, which is why the loop calls it first.
        /// </summary>
        bool Startx(Action<int> prog, Func<string, bool> conf, Action<Exception> showErr)
        {
            while (true)
            {
                Result r = CheckUpdate(showErr);
                // With a null conf an unreachable server ends the run with false; the SameVersion
                // prompt calls conf directly and needs it non-null.
                if (r == Result.Invalid || r == Result.NotReachable)
                    if (conf?.Invoke("Could not get details from Server, Do you want to retry") == true)
                        continue;
                    else
                        return false;
                if (r == Result.SameVersion)
                    if (!conf("Do you still want to download the same version"))
                        return false;
                break;
            }

            for (int i = 0; i < srvList.Files.Length; i++)
            {
                var f = srvList.Files[i];
                if (!locList.CheckHash(Cfg.LocalPath, f))
                {
                    // After five failed attempts conf is asked. retry is not reset, so after a yes
                    // every further failure of this file asks again.
                    var retry = 5;
                    while (true)
                    {
                        try
                        {
                            var srv = Cfg.BaseURL + srvVer.Dir + "/" + f.Name;
                            var isj = f.Name.EndsWith(".jsonx");
                            var fn = isj ? f.Name.Substring(0, f.Name.Length - 6) : f.Name;
                            var loc = Cfg.LocalPath + "/" + fn;
                            // Same special cases as AndrUpdater.Update: the JSON library goes to a
                            // '.new' file, the updater executable gets a second '.exe', and both
                            // are skipped under a debugger.
                            if (fn == "Newtonsoft.Json.dll")
                            {
                                if (System.Diagnostics.Debugger.IsAttached)
                                    break;
                                loc += ".new";
                            }
                            if (fn == "EOLDiagAutoUpdate.exe")
                            {
                                if (System.Diagnostics.Debugger.IsAttached)
                                    break;
                                loc += ".exe";
                            }

                            // The throw is caught below and counts as a failed attempt.
                            if (!IsInsideFolder(Cfg.LocalPath, loc))
                                throw new IOException("Invalid file name in index: " + f.Name);
                            var d = Path.GetDirectoryName(loc);
                            if (!Directory.Exists(d))
                                Directory.CreateDirectory(d);
                            cli.DownloadFile(srv, loc);
                            if (isj)
                                CRYPT.Dec2(loc);
                            break;
                        }
                        catch (Exception ex)
                        {
                            DBG.LogEx(this, ex);
                        }
                        if (--retry <= 0)
                            if (!conf("Error downloading file: " + f.Name + ", Do you want to retry"))
                                return false;
                    }
                }
                prog?.Invoke(100 * (i + 1) / srvList.Files.Length);
            }
            // Written only after every file is handled, so an aborted run leaves the previous
            // version recorded and the next CheckUpdate reports a new version.
            File.WriteAllText(Cfg.LocalPath + "/ver.json", srvVer.ToString());
            File.WriteAllBytes(Cfg.LocalPath + "/index.json", CRYPT.Enc(srvList.ToString()));

            LocalVersion = ServerVersion;
            return true;
        }
    }
}
