/*
 * Finds the data folder once in the static constructor. It uses the Android external data path
 * when that folder exists and local application data otherwise, and it throws if the resulting
 * folder is missing. An exception there reaches callers as a TypeInitializationException on their
 * first use of AppData. Every getter simply appends a relative name to root, so root must end with
 * a separator. GetDiagRootFile(string) replaces root for all later calls.
 */
using Dalverel.AutoUpdate;
using System;
using System.IO;

namespace MileRa.DataModel
{
    public static class AppData
    {
        public const string AppName = "EV-Diag";
        private static string root;
        static AppData()
        {
            root = "><";
            if (Directory.Exists("/storage/emulated/0/Android/data/"))
            {
                root = Path.GetFullPath("/storage/emulated/0/Android/data/" + "/EV-Diag/AppData/");
            }
            else if (Directory.Exists("/storage/emulated/0/Android/data/"))
            {
                root = Path.GetFullPath("/storage/emulated/0/Android/data/" + "/EV-Diag/AppData/");
            }
            else
            {
                root =
                    Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                     "/EV-Diag/AppData/");
            }

            if (!Directory.Exists(root))
                throw new Exception("Database not found @" + root);
        }
        

        /// <summary>
        /// Returns the trimmed text of HW.cfg when the file exists and "Demo" when it does not. Other IO
        /// errors still propagate.
        /// </summary>
        public static string GetHWName()
        {
            try
            {
                return File.ReadAllText(root + "HW.cfg").Trim();
            }
            catch (FileNotFoundException)
            {
            }

            return "Demo";
        }
        public static string GetDiagRootFile()
        {
            return root + "DiagRoot.json";
        }
        /// <summary>
        /// Replaces the shared root, so every path built afterwards, including by DiagRoot code,
        /// points under r.
        /// </summary>
        public static string GetDiagRootFile(string r)
        {
            root = r;
            return root + "DiagRoot.json";
        }
        /// <summary>
        /// settings.cfg, the store SettingsManager.Default reads and writes off Windows.
        /// </summary>
        public static string GetSettingsFile()
        {
            return root + "settings.cfg";
        }
        public static string GetDllRoot()
        {
            return root + "dlls";
        }
        internal static string GetECUJsonFile(string name)
        {
            // Each ECU has its own folder named after it, holding ecu.json and img.png.
            return root + "ECUList/" + name + "/ecu.json";
        }
        internal static string GetVehImageFile(string imageFile)
        {
            return root + "VehicleList/Images/" + imageFile;
        }
        internal static string GetECUImageFile(string imageFile)
        {
            return root + "ECUList/" + imageFile + "/img.png";
        }
    }

}
