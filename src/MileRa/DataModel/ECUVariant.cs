/*
 * Caches one ECU variant's data in lookup tables and answers menu, parameter and enum queries from
 * them. InitCache must run first. It sorts Group entries into a two-level Menu per group type and
 * into a Data table of mnemonics keyed by type, level-1 and level-2 names. It also indexes dynamic
 * values, actuators and adjustments by upper-cased mnemonic. The menu and list getters only read
 * those tables, while ServiceCache and the enum table are built lazily on first use from the
 * inherited lists. Each DynVal keeps a reference back to this variant to resolve its enum texts.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using DorvoRia;

namespace MileRa.DataModel
{
    public class ECUVariant : cECUVariant
    {
        /// <summary>
        /// Built on the first read of ServiceCache and null until then.
        /// </summary>
        private Dictionary<string, Service> _ServiceCache;
        /// <summary>
        /// Byte-order flag handed to every Service and DynVal built here. Those objects copy it
        /// when they are constructed, so it must be set before InitCache and before the first
        /// ServiceCache read.
        /// </summary>
        public bool IsLit;

        /// <summary>
        /// Maps group type to level-1 name to level-2 names in input order. A level-2 name repeats
        /// once per group entry, so readers remove duplicates.
        /// </summary>
        public Dictionary<EGroupType, Dictionary<string, List<string>>> Menu = new Dictionary<EGroupType, Dictionary<string, List<string>>>();
        /// <summary>
        /// Mnemonics per menu leaf, keyed by plain concatenation of the group type name, level-1
        /// and level-2, e.g. RecDynVal + Engine + Temps gives RecDynValEngineTemps.
        /// </summary>
        public Dictionary<string, List<string>> Data = new Dictionary<string, List<string>>();

        /// <summary>
        /// Keyed by upper-cased mnemonic; on duplicates the first entry wins.
        /// </summary>
        public Dictionary<string, DynVal> DynList = new Dictionary<string, DynVal>();
        public Dictionary<string, Actuator> ActList = new Dictionary<string, Actuator>();
        public Dictionary<string, Adjustment> AdjList = new Dictionary<string, Adjustment>();

        /// <summary>
        /// Returns null rather than an empty array when no group of this type was loaded.
        /// </summary>
        public string[] GetL1Menu(EGroupType t)
        {
            return Menu.ContainsKey(t) ? Menu[t].Keys.ToArray() : null;
        }
        /// <summary>
        /// Collects every DynVal listed under any RecDynVal leaf, keyed by its own Mnemonic so one
        /// that appears in several leaves is returned once. Returns null when the type has no menu,
        /// and skips mnemonics missing from DynList.
        /// </summary>
        public Dictionary<string, DynVal> GetRecDynVals()
        {
            if (!Menu.ContainsKey(EGroupType.RecDynVal))
                return null;
            if (Menu[EGroupType.RecDynVal] == null)
                return null;
            var res = new Dictionary<string, DynVal>();

            foreach (var kvp in Data)
            { 
                // Data keys begin with the group type name, so this prefix selects the leaves of
                // this type.
                if (!kvp.Key.StartsWith("RecDynVal")) continue;
                foreach (var mne in kvp.Value)
                {
                    string m = mne.ToUpperInvariant();
                    if (DynList.ContainsKey(m))
                    {
                        var d = DynList[m];
                        if (!res.ContainsKey(d.Mnemonic))
                            res.Add(d.Mnemonic, d);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Same as GetRecDynVals, but for RepDynVal leaves.
        /// </summary>
        public Dictionary<string, DynVal> GetRepDynVals()
        {
            if (!Menu.ContainsKey(EGroupType.RepDynVal))
                return null;
            if (Menu[EGroupType.RepDynVal] == null)
                return null;
            var res = new Dictionary<string, DynVal>();

            foreach (var kvp in Data)
            {
                if (!kvp.Key.StartsWith("RepDynVal")) continue;
                foreach (var mne in kvp.Value)
                {
                    string m = mne.ToUpperInvariant();
                    if (DynList.ContainsKey(m))
                    {
                        var d = DynList[m];
                        if (!res.ContainsKey(d.Mnemonic))
                            res.Add(d.Mnemonic, d);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Rebuilds the Data key from its parts; an unknown combination throws KeyNotFoundException
        /// rather than returning null.
        /// </summary>
        public string[] GetDataList(EGroupType t, string l1, string l2)
        {
            return Data[t.ToString() + l1 + l2].ToArray();
        }

        /// <summary>
        /// Distinct removes the repeats InitCache adds; an unknown type or level-1 name throws
        /// KeyNotFoundException.
        /// </summary>
        public string[] GetL2List(EGroupType t, string l1)
        {
            return Menu[t][l1].Distinct().ToArray();
        }

        /// <summary>
        /// Wraps each inherited service record in a Service keyed by ServiceName, and a duplicate
        /// name makes Add throw ArgumentException. All callers get the same Service instances, so
        /// they share each one's request buffer.
        /// </summary>
        public Dictionary<string, Service> ServiceCache {
            get {
                if (_ServiceCache == null)
                {
                    _ServiceCache = new Dictionary<string, Service>();
                    foreach (var s in ServiceList)
                        _ServiceCache.Add(s.ServiceName, new Service(s, IsLit));
                }
                return _ServiceCache;
            }
        }

        /// <summary>
        /// Special-function names of the form 'Group;Function' yield their trimmed group part, once
        /// each in first-seen order, e.g. 'Brakes; Bleed' gives 'Brakes'. Names without ';' are
        /// left out.
        /// </summary>
        public List<string> GetSplFuncGroup()
        {
            var res = new List<string>();
            foreach (var n in SplFuncList)
            {
                if (!n.Name.Contains(";")) continue;
                string fn = n.Name.Split(';')[0].Trim();
                if (res.Contains(fn)) continue;
                res.Add(fn);
            }
            return res;
        }

        public List<string> GetIdentCodes()
        {
            var res = new List<string>();
            foreach (var i in Identification)
                res.Add(i.CodeName);
            return res;
        }


        /// <summary>
        /// Fills Menu, Data and the three mnemonic indexes. Nothing is cleared, so a second call
        /// appends duplicate level-2 names and mnemonics to Menu and Data.
        /// </summary>
        public void InitCache()
        {
            foreach (var g in Group)
            {
                // Groups without an item type are skipped. An item type that does not parse aborts
                // the load with InvalidDataEntryException and leaves the tables partly filled.
                if (g.ItemType == null) continue;
                EGroupType gt;
                bool valid = Enum.TryParse(g.ItemType, out gt);
                if (!valid)
                    throw new InvalidDataEntryException("GroupType " + g.ItemType + " is not valid");
                if (!Menu.ContainsKey(gt))
                    Menu.Add(gt, new Dictionary<string, List<string>>());
                Dictionary<string, List<string>> l1 = Menu[gt];
                if (!l1.ContainsKey(g.Level1))
                    l1.Add(g.Level1, new List<string>());
                l1[g.Level1].Add(g.Level2);

                string k = gt.ToString() + g.Level1 + g.Level2;
                if (!Data.ContainsKey(k))
                    Data.Add(k, new List<string>());
                Data[k].Add(g.Mnemonic);
            }
            foreach (var d in DynValList)
            {
                if (d.Mnemonic == null) continue;
                string m = d.Mnemonic.ToUpperInvariant();
                if (DynList.ContainsKey(m)) continue;
                // The variant is passed in so the DynVal can read IsLit now and look up enum texts
                // later.
                DynList.Add(m, new DynVal(d, this));
            }
            foreach (var d in ActuatorList)
            {
                if (d.Mnemonic == null) continue;
                string m = d.Mnemonic.ToUpperInvariant();
                if (ActList.ContainsKey(m)) continue;
                ActList.Add(m, new Actuator(d));
            }
            // Only the adjustment list is checked for null.
            if(AdjustmentList != null)
                foreach (var d in AdjustmentList)
                {
                    if (d.Mnemonic == null) continue;
                    string m = d.Mnemonic.ToUpperInvariant();
                    if (AdjList.ContainsKey(m)) continue;
                    AdjList.Add(m, new Adjustment(d));
                }

        }

        /// <summary>
        /// Upper-casing makes the lookup case-insensitive; returns null for an unknown mnemonic.
        /// </summary>
        public DynVal GetDynValPar(string mne)
        {
            mne = mne.ToUpperInvariant();
            if (!DynList.ContainsKey(mne))
                return null;
            return DynList[mne];
        }

        public Actuator GetActuator(string mne)
        {
            mne = mne.ToUpperInvariant();
            if (!ActList.ContainsKey(mne))
                return null;
            return ActList[mne];
        }

        public Adjustment GetAdjustment(string mne)
        {
            mne = mne.ToUpperInvariant();
            if (!AdjList.ContainsKey(mne))
                return null;
            return AdjList[mne];
        }

        /// <summary>
        /// Returns the first comm param whose ParamType matches exactly, or null.
        /// </summary>
        public cCommParam GetCommParam(string type)
        {
            foreach (var cp in CommParam)
                if (cp.ParamType == type)
                    return cp;
            return null;
        }

        public cCommParam GetCommParam(eCommParamType type)
        {
            return GetCommParam(type.ToString());
        }
        
        /// <summary>
        /// Maps enum name to numeric value to text; built once from EnumList on first use by either
        /// enum method.
        /// </summary>
        Dictionary<string, Dictionary<long, string>> enumCache;
        /// <summary>
        /// Reverse lookup: returns the number of the first entry whose text matches exactly, or 0
        /// when none does. An enum name that is not in the table throws KeyNotFoundException.
        /// </summary>
        internal long GetEnumNumber(string enumName, string v)
        {
            // Called only to build enumCache.
            if (enumCache == null) GetEnumText(enumName, 0);
            Dictionary<long, string> ts = enumCache[enumName];
            foreach (var kvp in ts)
            {
                if (kvp.Value == v)
                    return kvp.Key;
            }
            return 0;
        }

        /// <summary>
        /// Returns the text for value v of the enum enumName, or an empty string when the enum or
        /// the value is unknown.
        /// </summary>
        internal string GetEnumText(string enumName, long v)
        {
            if (enumCache == null)
            {
                var cache = new Dictionary<string, Dictionary<long, string>>();
                foreach (var e in EnumList)
                {
                    if (cache.ContainsKey(e.Name)) continue;
                    Dictionary<long, string> texts = new Dictionary<long, string>();
                    // KeyValues is a comma list of 'Text:Number' pairs, e.g. 'Off:0, On:1' gives
                    // 0→Off and 1→On.
                    string[] kvs = e.KeyValues.Split(',');
                    foreach (var kv in kvs)
                    {
                        string[] fld = kv.Trim().Split(':');
                        // Entries that do not split into exactly two parts, such as text that
                        // itself contains ':', are skipped.
                        if (fld.Length != 2) continue;
                        // A non-numeric number throws FormatException before enumCache is set,
                        // so the next call builds it again.
                        long number = long.Parse(fld[1].Trim());
                        // On a repeated number the first text is kept; a repeated enum name also
                        // keeps its first definition.
                        if (texts.ContainsKey(number)) continue;
                        texts.Add(number, fld[0].Trim());
                    }
                    cache.Add(e.Name, texts);
                }
                enumCache = cache;
            }
            if (!enumCache.ContainsKey(enumName)) return "";
            Dictionary<long, string> vt = enumCache[enumName];
            if (!vt.ContainsKey(v)) return "";
            return vt[v];
        }

        public string[] GetSplFuncList()
        {
            List<String> res = new List<string>();
            foreach (var f in SplFuncList)
                res.Add(f.Name);
            return res.ToArray();
        }

        /// <summary>
        /// Matches the trimmed part after ';', or the whole name when there is no ';'. If a
        /// function name appears in two groups, the first one listed is returned.
        /// </summary>
        public cSplFunc GetSplFunc(string splFn)
        {
            foreach (var f in SplFuncList)
            {
                string fn = f.Name.Contains(";") ? f.Name.Split(';')[1].Trim() : f.Name;
                if (fn == splFn)
                    return f;
            }
            return null;
        }
    }
}
