/*
 * Keeps a license and an installed file set in step with a remote server reached through WebLink.
 * Construction runs Load, which takes the license from the server on first use or from the encoded
 * 'locLic' setting afterwards, and starts a background poll when no server license is at hand;
 * Wait4Server is set once a server license has been stored. CheckUpdate compares the server's
 * ver.json with the local one. Update, which Start runs on its own thread, downloads each file
 * whose local hash check fails and then writes ver.json, an encrypted index.json and the
 * 'LastUpdate' setting. The static SrvLic from xUpdater is shared by all instances and by the poll
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Dalverel.AutoUpdate
{
    public class AndrUpdater : xUpdater
    {
        #region for Lic
        /// <summary>
        /// License this instance acts on. Every path through Load leaves it non-null, either from
        /// the server, from the cached setting or as an invalid placeholder.
        /// </summary>
        public Lic LocalLic;
        public WebLink WL;
        /// <summary>
        /// Sent as the parameter of every license query and hashed into WebLink's request id; it
        /// stays null when the BlCfg constructor is used.
        /// </summary>
        string userParam;

        /// <summary>
        /// Asks the server again; a null reply keeps the current license, and a reply replaces both
        /// the shared SrvLic and LocalLic and is persisted.
        /// </summary>
        public void ReloadLic()
        {
            var lic = WL.GetLic(userParam);
            if (lic == null)
                return;
            SrvLic = lic;
            LocalLic = lic;
            // B64Enc throws unless the text starts with '{', so Lic.ToString must yield JSON here;
            // Load reads this setting back.
            SettingsManager.Default.SaveSetting("locLic", Crypt.B64Enc(Encoding.ASCII.GetBytes(LocalLic.ToString())));
        }

        /// <summary>
        /// Auto-reset: each Set releases one waiting thread and closes again. It is set by Load
        /// when a fresh server license is stored and by the poll thread in LzyLoad.
        /// </summary>
        public AutoResetEvent Wait4Server = new AutoResetEvent(false);
        public AndrUpdater(BlCfg cfg)
        {
            Cfg = cfg;
            Load();
        }
        /// <summary>
        /// Unlike the base class this never reads index.json. A missing local ver.json counts as a
        /// new version; otherwise the two version strings are compared exactly.
        /// </summary>
        public override Result CheckUpdate(Action<Exception> showErr)
        {
            var r = LoadVer();
            if (!r)
                return Result.NotReachable;

            string lvf = Cfg.LocalPath + "/ver.json";
            if (!File.Exists(lvf))
                return Result.NewVersion;

            locVer = new VerJson(lvf, null);
            LocalVersion = locVer.Ver;
            if (ServerVersion == LocalVersion)
                return Result.SameVersion;

            return Result.NewVersion;
        }

        /// <summary>
        /// Chooses the license source. Before any finished update the server is asked first;
        /// afterwards the cached 'locLic' setting wins, and the server is asked only when no cache
        /// exists.
        /// </summary>
        void Load(Func<string, int, bool> cb = null)
        {
            string lvf = Cfg.LocalPath + "/ver.json";
            if (File.Exists(lvf))
            {
                locVer = new VerJson(lvf, null);
                LocalVersion = locVer.Ver;
            }


            WL = new WebLink(Cfg);
            // An empty 'LastUpdate' means Update has never finished on this machine.
            var lastdt = SettingsManager.Default.GetSetting("LastUpdate", "");
            if(lastdt == "")
            {
                SrvLic = WL.GetLic(userParam);
                LocalLic = SrvLic;
                // A missing or expired server license is not stored and falls through to the
                // cached copy below.
                if(LocalLic != null && !LocalLic.Expired)
                {
                    SettingsManager.Default.SaveSetting("locLic", Crypt.B64Enc(Encoding.ASCII.GetBytes(LocalLic.ToString())));
                    return;
                }
            }

            var t = SettingsManager.Default.GetSetting("locLic", "");
            // B64Dec returns no bytes for text shorter than four characters, so a missing cache
            // gives an empty string and takes the else branch.
            var sday = Encoding.ASCII.GetString(Crypt.B64Dec(t));
            if (sday.StartsWith("{"))
            {
                LocalLic = new Lic();
                LocalLic.ParseJson(null, sday);
                // The cached license is marked valid without asking the server; its Expired flag
                // comes from the parsed JSON.
                LocalLic.IsValid= true;
            }
            else
            {
                SrvLic = WL.GetLic(userParam);
                LocalLic = SrvLic;
                if (LocalLic == null)
                {
                    // Placeholder so callers can read IsValid; the poll thread replaces it once
                    // the server answers.
                    LocalLic = new Lic();
                    LocalLic.IsValid = false;
                    LzyLoad();
                    return;
                }
                SettingsManager.Default.SaveSetting("locLic", Crypt.B64Enc(Encoding.ASCII.GetBytes(LocalLic.ToString())));
                Wait4Server.Set();
                return;
            }
            // SrvLic is static, so another instance may already have filled it; the poll starts
            // only while it is still null.
            if (SrvLic == null)
                LzyLoad();
        }
        #endregion

        /// <summary>
        /// Builds the license parameter from a fixed prefix plus the machine and user names, e.g.
        /// 'customer,demo,HOST,USER'.
        /// </summary>
        public AndrUpdater():this("customer,demo," + Environment.MachineName + "," + Environment.UserName)
        {
        }

        private AndrUpdater(string userParam, Func<string, int, bool> cb = null)
        {
            this.userParam = userParam;
            // The configured update server wins: BlCfg takes it from the setting UpdateURL and
            // bl.cfg, and falls back to the address in the code.
            Cfg = new BlCfg
            {
                LocalPath = Path.GetFullPath(Assembly.GetEntryAssembly().Location + "//..")
            };
            Load(cb);
        }

        /// <summary>
        /// Maps Update's (message, code) callback onto the caller's delegates on a foreground
        /// thread: 0 to 100 is progress, 101 success, -1 failure, -2 a yes/no question answered by
        /// conf, and any other code returns false.
        /// </summary>
        internal override void Start(Action<int> prog, Func<string, bool> conf, Action<Exception> showErr, Action<bool> res)
        {
            new Thread(delegate ()
            {
                Update(delegate (string msg, int p)
                {
                    if (p >= 0 && p <= 100)
                    {
                        prog(p);
                        return true;
                    }
                    else if (p == 101)
                    {
                        res(true);
                        return true;
                    }
                    else if (p == -1)
                    {
                        res(false);
                        return true;
                    }
                    else if (p == -2)
                        return conf(msg);
                    else
                        return false;
                });
            })
            { Name = "UpdateProc" }.Start();
        }

        public void Update(Func<string, int, bool> cb)
        {
            // 1 download ver.json
            var r = LoadVer();
            if(!r)
            {
                cb?.Invoke("Not able to get version from server", -1);
                return;
            }


            // 2 download index.json
            var idx = srvVer.Dir + "/index.json";
            // The index lives under the Dir named in the server's ver.json, so LoadVer must have
            // succeeded first.
            var b = WL.GetFile(idx);
            if (b == null)
            {
                cb?.Invoke("Not able to get index from server", -1);
                return;
            }

            // 3 decrypt
            var b2 = CRYPT.Dec(b);
            // CRYPT.Dec returning null means the index was not encrypted, so the raw bytes are
            // read as text.
            var data = b2 == null ? Encoding.ASCII.GetString(b) : Encoding.ASCII.GetString(b2);

            // 4 parse
            srvList = new FilesList("", data);
            if (!srvList.IsValid)
            {
                cb?.Invoke("Invalid index from server", -1);
                return;
            }
            
            var lif = Cfg.LocalPath + "/index.json";
            locList = new FilesList(lif, null);
            // LocalVersion is taken from ver.json only when the local index also loads.
            if (locVer != null && locVer.IsValid && locList.IsValid)
                LocalVersion = locVer.Ver;

            for (int i = 0; i < srvList.Files.Length; i++)
            {
                var f = srvList.Files[i];
                // Only files whose local hash check fails are fetched; the others still count
                // toward progress.
                if (!locList.CheckHash(Cfg.LocalPath, f))
                {
                    //3 download
                    var retry = 5;
                    // Each file gets five attempts. After that the user is asked through code -2
                    // and a yes restarts the count at five; without a callback the update stops
                    // quietly.
                    while (true)
                    {
                        try
                        {
                            var srv = srvVer.Dir + "/" + f.Name;
                            var isj = f.Name.EndsWith(".jsonx");
                            // A '.jsonx' name is stored without its suffix and decrypted in place
                            // after download, e.g. 'cfg.jsonx' becomes 'cfg'.
                            var fn = isj ? f.Name.Substring(0, f.Name.Length - 6) : f.Name;
                            var loc = Cfg.LocalPath + "/" + fn;
                            // The JSON library is written beside the live copy with a '.new'
                            // suffix. Under a debugger, break leaves the retry loop with nothing
                            // downloaded.
                            if (fn == "Newtonsoft.Json.dll")
                            {
                                if (Debugger.IsAttached)
                                    break;
                                loc += ".new";
                            }
                            // The updater executable is saved with a second extension, ending in
                            // '.exe.exe', and is likewise skipped under a debugger.
                            if (fn == "ECUDiagAutoUpdate.exe")
                            {
                                if (Debugger.IsAttached)
                                    break;
                                loc += ".exe";
                            }

                            // Rejects index names that resolve outside LocalPath, such as
                            // '../x.dll'. The throw lands in the catch below and uses up attempts
                            // like a download failure.
                            if (!IsInsideFolder(Cfg.LocalPath, loc))
                                throw new IOException("Invalid file name in index: " + f.Name);
                            var d = Path.GetDirectoryName(loc);
                            if (!Directory.Exists(d))
                                Directory.CreateDirectory(d);
                            // DownloadFile throws when the server returns nothing, which also
                            // counts as a failed attempt.
                            WL.DownloadFile(srv, loc);
                            if (isj)
                                CRYPT.Dec2(loc);
                            break;
                        }
                        catch (Exception ex)
                        {
                            DBG.LogEx(this, ex);
                        }
                        if (--retry <= 0)
                        {
                            if (cb == null)
                                return;
                            if (cb("Error downloading, Do you want to retry", -2) == false)
                            {
                                cb("Downloading Aborted", -1);
                                return;
                            }
                            else
                                retry = 5;
                        }
                    }
                }
                // Integer progress after each file; with 3 files it reports 33, 66 and 100.
                cb?.Invoke("Downloading", 100 * (i + 1) / srvList.Files.Length);
            }
            // 4 store ver.json and index.json in local
            File.WriteAllText(Cfg.LocalPath + "/ver.json", srvVer.ToString());
            File.WriteAllBytes(Cfg.LocalPath + "/index.json", CRYPT.Enc(srvList.ToString()));
            LocalVersion = ServerVersion;
            cb?.Invoke("Download success", 101);
            // Round-trip 'O' format; Load only tests whether this setting is empty.
            SettingsManager.Default.SaveSetting("LastUpdate", DateTime.Now.ToString("O"));

        }

        /// <summary>
        /// Appending '/' before normalising keeps a sibling such as 'C:\app2' from matching the
        /// base 'C:\app'; the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            var root = Path.GetFullPath(baseDir + "/");
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fetches and parses the server's ver.json; returns false only when the fetch fails.
        /// </summary>
        bool LoadVer()
        {
            var b = WL.GetFile("ver.json");
            if (b == null)
            {
                return false;
            }

            srvVer = new VerJson(null, Encoding.ASCII.GetString(b));
            ServerVersion = srvVer.Ver;
            return true;
        }

        /// <summary>
        /// Static, so at most one poll thread starts per process, however many AndrUpdater
        /// instances call LzyLoad.
        /// </summary>
        static bool lazyLoaded = false;
        void LzyLoad()
        {
            if (lazyLoaded)
                return;
            lazyLoaded = true;
            // Polls once a second until the server returns a license with IsValid set. It is a
            // background thread, so it does not keep the process alive; once the license is stored
            // it refreshes the server version and sets Wait4Server.
            new Thread(delegate ()
            {
                while (true)
                {
                    SrvLic = WL.GetLic(userParam);
                    if (SrvLic == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    if (!SrvLic.IsValid)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    LocalLic = SrvLic;
                    SettingsManager.Default.SaveSetting("locLic", Crypt.B64Enc(Encoding.ASCII.GetBytes(LocalLic.ToString())));
                    LoadVer();
                    Wait4Server.Set();
                    break;
                }
            })
            { Name = "SrvLicProc", IsBackground = true }.Start();
        }
    }
}
