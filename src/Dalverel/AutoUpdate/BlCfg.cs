/*
 * Loads updater settings at construction. Defaults are set first (the base URL from the setting
 * UpdateURL, whose default is the address in the code), then an optional bl.cfg beside
 * the executing assembly may override the warning period, base URL and credentials, and may blank
 * the licence log path. The file's bytes can be passed through HD.EncDec before parsing (which
 * leaves them as they are, so only a plain bl.cfg is read). Any
 * failure is written by the static LicLog and leaves the values not yet assigned at their
 * defaults.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Dalverel.AutoUpdate
{
    public class BlCfg
    {
        /// <summary>
        /// Static, so every BlCfg that reads a config file overwrites this value for all users of
        /// the class.
        /// </summary>
        public static int WarningDays = 15;
        public readonly ICredentials Cred;
        /// <summary>
        /// The update server: the setting UpdateURL, whose default is the address written here; a
        /// bl.cfg beside the program overrides it.
        /// </summary>
        public string BaseURL = SettingsManager.Default.GetSetting("UpdateURL", "http://updates.example/al/app/do");
        public readonly string AppExe = "ECUDiag.exe";
        public string LocalPath;
        private string LicLogFile;

        public BlCfg()
        {
            LocalPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).Replace("http:", "https:");

            AppExe = Path.Combine(LocalPath, AppExe);
            var bl_cfg = LocalPath + "/bl.cfg";
            LicLogFile = LocalPath + "/lic.log";
            Cred = null;
            try
            {
                if (File.Exists(bl_cfg))
                {
                    var cfg = File.ReadAllBytes(bl_cfg);
                    // If the first byte is not 0x5b, the whole buffer goes through HD.EncDec; if
                    // it still does not start with 0x5b, the file is ignored.
                    if (cfg[0] != 0x5b)
                        cfg = HD.EncDec(cfg);

                    if (cfg[0] != 0x5b)
                        return;

                    // The first and last bytes are dropped and the rest splits on commas into
                    // warning days, base URL, user and password. An optional fifth value "no"
                    // blanks LicLogFile, and any other count of values abandons the file.
                    var s = Encoding.ASCII.GetString(cfg, 1, cfg.Length - 2);
                    var v = s.Split(',');
                    if (v.Length != 4)
                    {
                        if (v.Length == 5)
                        {
                            if (v[4] == "no")
                                LicLogFile = "";

                        }
                        else
                            return;
                    }

                    WarningDays = int.Parse(v[0]);
                    BaseURL = v[1];
                    // Ensures a trailing slash, so ".../do" becomes ".../do/".
                    if (!BaseURL.EndsWith("/")) BaseURL += "/";
                    // A credential is built only when there are at least four values and both user
                    // and password are non-empty; otherwise Cred stays null.
                    if (v.Length > 3)
                        if (v[2] != "" && v[3] != "")
                            Cred = new NetworkCredential(v[2], v[3]);
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Read and parse errors, such as a non-numeric first value, land here. Settings
                // assigned before the error keep their new values.
                LicLog(e.Message);
            }
        }

        /// <summary>
        /// Appends a line stamped with round-trip "O" time to lic.log, with the path rebuilt from
        /// the assembly location on each call. Write failures are swallowed, so only a thread abort
        /// escapes.
        /// </summary>
        public static void LicLog(string msg)
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                File.AppendAllText(dir + "/lic.log", DateTime.Now.ToString("O") + ": " + msg + Environment.NewLine);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch
            {
            }
        }
    }
}
