/*
 * Loads a table of per-ECU flash entries, each naming a config file, a folder and hex file names,
 * and answers lookups by ECU name. The data comes from a JSON file when one exists, otherwise from
 * a built-in single-entry default. GetInst creates one shared instance on its first call and fixes
 * FlashBasePath from that call's path. Every later call returns the same instance and ignores its
 * argument.
 */
using System.IO;

using Newtonsoft.Json;
using DorvoRia;

namespace MileRa.DataModel
{
    public class FlashList : DiagElement
    {
        static FlashList inst;
        public static string FlashBasePath;
        public FlashHex[] Files { get; set; }

        public FlashList()
        {
        }

        /// <summary>
        /// Only the first call reads f. FlashBasePath is static and is set only here.
        /// </summary>
        public static FlashList GetInst(string f)
        {
            if (inst == null)
            {
                // For example, f "C:\App\flash.json" gives "C:\App/FlashData/".
                FlashBasePath = Path.GetDirectoryName(f) + "/FlashData/";
                inst = new FlashList(f);
            }

            return inst;
        }

        public FlashList(string f)
        {
            // When the file is missing, a default entry written with single quotes is parsed
            // instead, so Files is still filled.
            if (!File.Exists(f))
            {
                string e0 = 
                @"{Files:[
				{'Ecu':'BS6-P15-Bosch','Cfg':'ecu.cfg', 'Path': 'MD1CS018_AL_P15', 'Files':['307TB2350.hex', '307TB2350_2.hex']}
				]}";

                ParseJson(null, e0);
            }
            else
                ParseJson(f, null);
        }


        /// <summary>
        /// The first entry whose Ecu matches exactly (case-sensitive) wins. Returns null when no
        /// entry matches.
        /// </summary>
        public string[] GetFileNames(string ecu)
        {
            foreach (FlashHex fi in Files)
            {
                if (fi.Ecu == ecu)
                    return fi.Files;
            }

            return null;
        }

        public string GetCfgFile(string ecu, string f)
        {
            foreach (FlashHex fi in Files)
            {
                if (fi.Ecu == ecu)
                    return fi.Cfg;
            }

            return null;
        }


        /// <summary>
        /// For example, ecu "BS6-P15-Bosch" and f "307TB2350.hex" give FlashBasePath +
        /// "MD1CS018_AL_P15/307TB2350.hex". If GetInst has not run, FlashBasePath is null and the
        /// path starts at the entry's folder.
        /// </summary>
        public string GetHexFile(string ecu, string f)
        {
            foreach (FlashHex fi in Files)
            {
                if (fi.Ecu == ecu)
                    return FlashBasePath + fi.Path + "/" + f;
            }

            return null;
        }
    }
}
