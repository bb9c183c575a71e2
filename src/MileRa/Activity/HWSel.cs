/*
 * Maps a hardware name to an IHwLayer instance. The demo names give the built-in simulator, and
 * any other name is loaded from a plugin assembly named name + "Plugin.dll".
 */
using System;
using System.IO;
using System.Reflection;

namespace MileRa.Activity
{
    public static class HWSel
    {
        public static string[] GetAvailableHwList()
        {
            return new string[] { "SELLANIX", "Demo" };
        }
        public static galvovik.IHwLayer OpenHw(string name, string appData = "")
        {
            // Matched before trimming, so only the exact demo names reach the simulator.
            switch (name)
            {
                case "Demo":
                case "Demo Simulator":
                    return new galvovik.HwSim();
                default:
                    return LoadPlugin(name.Trim(), appData);
            }
        }
        private static galvovik.IHwLayer LoadPlugin(string name, string root = "")
        {
            try
            {
                string filename = name + "Plugin.dll";
                if (root != "") filename = root + "/" + filename;
                // Search order: the appData folder (or the working directory when appData is
                // empty), the executing assembly's folder, its AppData/Dlls subfolder, then
                // AppData/Dlls three levels above it. Returns null if none of these files exists.
                if (!File.Exists(filename))
                {
                    filename = name + "Plugin.dll";
                    string ap = Path.GetFullPath(Assembly.GetExecutingAssembly().Location + "/../");
                    if (!File.Exists(ap + filename))
                    {
                        string fn = Path.GetFullPath(ap + "AppData/Dlls/" + filename);
                        if (!File.Exists(fn))
                        {
                            fn = Path.GetFullPath(ap + "../../../AppData/Dlls/" + filename);
                            if (!File.Exists(fn)) return null;
                            filename = fn;
                        }
                        else { filename = fn; }
                    }
                    else { filename = ap + filename; }
                }
                {
                    Assembly assembly = Assembly.LoadFile(Path.GetFullPath(filename));
                    if (assembly == null) return null;
                    // The plugin must expose a type named Factory whose GetInst method, called
                    // late-bound, returns the hardware layer. A missing type or any exception
                    // gives null.
                    dynamic hwObj = assembly.CreateInstance("Factory");
                    if (hwObj == null) return null;
                    return hwObj.GetInst();
                }
            }
            catch { return null; }
        }
    }
}
