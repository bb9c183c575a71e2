/*
 * DiagData holds one shared Diagroot that is parsed from DiagRoot.json, optionally after switching
 * the data root. Diagroot reads the inherited OEMList to offer OEM names, unique model names
 * marked for flashing, images and ECU names. Selection runs in order: set ActiveOEM, then call
 * SelectVehicle, then SelectECU, because each lookup depends on the one before it. Vehicle copies
 * are built once per instance and cached by OEM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using galvovik;
using DorvoRia;

namespace MileRa.DataModel
{
    public static class DiagData
    {
        /// <summary>
        /// Null until one of the Init overloads runs. Each call replaces it with a new instance,
        /// which drops any cached vehicles and selections.
        /// </summary>
        public static Diagroot DR;
        public static dynamic Lic;
        public static ECU ActiveECU => DR?.ActiveECU;
        /// <summary>
        /// Changes AppData's root first, so the flash list and image paths used later also resolve
        /// under this root.
        /// </summary>
        public static void Init(string root)
        {
            DR = new Diagroot();

            var diagroot = AppData.GetDiagRootFile(root);
            DR.ParseJson(diagroot, null);
        }
        public static void Init()
        {
            DR = new Diagroot();

            var diagroot = AppData.GetDiagRootFile();
            DR.ParseJson(diagroot, null);
        }
    }
    public class Diagroot : DorvoRia.cDiagroot
    {
        
        /// <summary>
        /// Holds " " until SelectECU runs. After that it holds the ECU name when the name contains
        /// "/" and null otherwise.
        /// </summary>
        public string WkUpECU = " ";
        
        public IHwLayer ActHw;
        public Vehicle ActiveVeh;
        public string ActiveOEM;

        public ECU ActiveECU;

        private Dictionary<string, List<Vehicle>> _cacheVehOEM = null;

        /// <summary>
        /// Needs ActiveVeh to be set by SelectVehicle first. Both branches look up the ECU the same
        /// way and differ only in WkUpECU.
        /// </summary>
        public void SelectECU(string ecu)
        {
            if (ecu.Contains("/"))
            {
                WkUpECU = ecu;
                ActiveECU = ActiveVeh.GetECU(ecu);
            }
            else
            {
                WkUpECU = null;
                ActiveECU = ActiveVeh.GetECU(ecu);
            }
        }

        public string[] GetOEMList()
        {
            List<string> l = new List<string>();
            if (OEMList != null)
            {
                foreach (var o in OEMList)
                    l.Add(o.DisplayText);
            }

            return l.ToArray();
        }

        /// <summary>
        /// Reads fl, which only GetUniqueVehList assigns, so it must be called from there or after
        /// it.
        /// </summary>
        private bool IsFlashingEnabled(string ecu)
        {
            foreach (var hex in fl.Files)
                if (hex.Ecu == ecu)
                    return true;
            return false;
        }

        /// <summary>
        /// Reloads the flash list, then collects each distinct model name of the matching OEM, as
        /// GetModel, GetImage, GetEcuList and SelectVehicle match it. Returns null when no OEM has
        /// this display text.
        /// </summary>
        public string[] GetUniqueVehList(string oem)
        {
            // The path is formed by appending to the DiagRoot.json file path, so it uses whatever
            // root AppData holds now.
            fl = FlashList.GetInst(AppData.GetDiagRootFile() + "/../flashList.cfg");
            foreach (var o in OEMList)
            {
                if(o.DisplayText != oem)
                    continue;
                HashSet<string> hs = new HashSet<string>();
                foreach (var v in o.VehicleList)
                {
                    hs.Add(v.ModelName);
                }

                return hs.ToArray();
            }

            return null;
        }

        private FlashList fl = null;

        private Vehicle[] GetVehicles()
        {
            return GetVehicles(ActiveOEM);
        }
        /// <summary>
        /// On the first call it copies every OEM's vehicles into new Vehicle objects through
        /// MemberCopy and keeps them by display text for the life of the instance. Later changes to
        /// OEMList are not seen.
        /// </summary>
        private Vehicle[] GetVehicles(string oem)
        {
            if (_cacheVehOEM == null)
            {

                _cacheVehOEM = new Dictionary<string, List<Vehicle>>();
                foreach (var o in OEMList)
                {
                    List<Vehicle> l = new List<Vehicle>();
                    foreach (var v in o.VehicleList)
                    {
                        var veh = new Vehicle();
                        veh.MemberCopy(v);
                        l.Add(veh);
                    }

                    // Dictionary.Add throws on a repeated key, so OEM display texts must be
                    // unique.
                    _cacheVehOEM.Add(o.DisplayText, l);
                }
            }

            // A null OEM makes ContainsKey throw ArgumentNullException. An unknown OEM gives null,
            // so callers that loop over the result need ActiveOEM to name a loaded OEM.
            if (_cacheVehOEM.ContainsKey(oem))
                return _cacheVehOEM[oem].ToArray();

            return null;
        }

        /// <summary>
        /// Picks the first cached vehicle whose model name matches and sets ActiveVeh to null when
        /// none does.
        /// </summary>
        public void SelectVehicle(string veh, string year)
        {
            var vl = GetVehicles();
            foreach (var v in vl)
                if (v.ModelName == veh)
                {
                    ActiveVeh = v;
                    return;
                }
            ActiveVeh = null;
        }
        public string[] GetVehList()
        {
            return GetUniqueVehList(ActiveOEM);
        }

        public string[] GetModels(string veh)
        {
            List<string> l = new List<string>();

            var vl = GetVehicles();
            foreach (var v in vl)
            {
                if (veh == v.ModelName)
                    l.Add(v.ModelName);
            }
            return l.ToArray();
        }
        public string[] GetModel(string veh)
        {
            List<string> l = new List<string>();

            var vl = GetVehicles();
            foreach (var v in vl)
            {
                if (veh == v.ModelName)
                    l.Add(v.ModelName);
            }
            return l.ToArray();
        }
        public string[] GetImage(string veh)
        {
            List<string> l = new List<string>();

            var vl = GetVehicles();
            foreach (var v in vl)
            {
                if (veh == v.ModelName)
                    l.Add(Path.GetFullPath( AppData.GetVehImageFile(v.ImageFile)));
            }
            return l.ToArray();
        }
        /// <summary>
        /// Returns null for a blank name and otherwise a single full path to that ECU's img.png.
        /// </summary>
        public string[] GetEcuImage(string ecu)
        {
            List<string> l = new List<string>();
            if (string.IsNullOrWhiteSpace(ecu))
                return null;

            l.Add(Path.GetFullPath(AppData.GetECUImageFile(ecu)));
            return l.ToArray();
        }

        /// <summary>
        /// Takes only the first ECU of each matching vehicle, so every matching vehicle needs a
        /// non-empty ECUList.
        /// </summary>
        public string[] GetEcuList(string veh)
        {
            List<string> l = new List<string>();

            var vl = GetVehicles();
            foreach (var v in vl)
            {
                if (veh == v.ModelName)
                    l.Add(v.ECUList[0].ToString());
            }
            return l.ToArray();
        }

        /// <summary>
        /// Resolves to the same img.png path as GetEcuImage but as a single string.
        /// </summary>
        public string GetImagePath(string image)
        {
            if (string.IsNullOrWhiteSpace(image))
                return null;
            return Path.GetFullPath(AppData.GetECUImageFile(image));
        }
    }

    /// <summary>
    /// Describes one flash entry: the ECU it targets, a config name, a path, file names and hash
    /// values. IsFlashingEnabled reads only the Ecu.
    /// </summary>
    public class FlashHex : DiagElement
    {
        public string Ecu {get; set;}
        public string Cfg {get; set;}
        public string Path { get; set; }
        public string[] Files { get; set; }
        public string[] Hash { get; set; }

    }
}
