using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

static class SettingsManager
{
    public static SettingsManager.RegSettings Default;
    static SettingsManager()
    {
        Default = new RegSettings(@"HKEY_CURRENT_USER\Software\IVAECUDiag\Settings");
    }
    public class FileSettings : RegSettings
    { 
        string _file;
        public FileSettings(string file)
        {
            _file = file;
            Load(_file);
        }

        private void Load(string file)
        {
            string[] lines = System.IO.File.ReadAllLines(file);
            foreach(var sLine in lines)
            {
                if (string.IsNullOrWhiteSpace(sLine))
                    continue;
                if (sLine.StartsWith(";"))
                    continue;
                string[] parts = sLine.Split( new string[]{"="}, 2, StringSplitOptions.None);
                if (parts.Length != 2)
                    continue;
                string key = parts[0].Trim();
                if (_store.ContainsKey(key))
                    _store[key] = parts[1].Trim();
                else
                    _store.Add(key, parts[1].Trim());
            }
        }

        Dictionary<string, string> _store = new Dictionary<string, string>();
        public override string GetSetting(string setting, string defvalue)
        {
            if (_store.ContainsKey(setting))
                return _store[setting];
            return defvalue;
        }

        public override bool SaveSetting(string setting, object value)
        {
            return false;
        }
    }
    public class RegSettings
    {
        /// <summary>
        /// Maximum number of items to remember in MRU lists.
        /// </summary>
        public const int MRUMAX = 20;
        public readonly string REG_PATH;
        public RegSettings(string regpath)
        {
            REG_PATH = regpath;
        }
        protected RegSettings()
        {
        }


        public static object GenericConvert<T>(string v)
        {
            if (typeof(T) == typeof(bool))
                return Boolean.Parse(v);
            else if (typeof(T) == typeof(Int32))
                return Int32.Parse(v);
            else if (typeof(T) == typeof(byte))
                return byte.Parse(v);
            else if (typeof(T).IsEnum)
                return Enum.Parse(typeof(T), v);
            return v;
        }

        public T GetSetting<T>(string setting, T defaultValue)
        {
            return (T)GenericConvert<T>(GetSetting(setting, defaultValue.ToString()));
        }

        private static string GetRegValue(string keyName, string valueName, string defvalue)
        {
            object val = Registry.GetValue(keyName, valueName, defvalue);
            if (val == null)
                return defvalue;
            return val.ToString();
        }

        public virtual string GetSetting(string setting, string defvalue)
        {
            if (String.IsNullOrEmpty(REG_PATH))
                throw new Exception("REG_PATH is null");
            return GetRegValue(REG_PATH, setting, defvalue);
        }

        public virtual bool SaveSetting(string setting, object value)
        {
            if (String.IsNullOrEmpty(REG_PATH))
                throw new Exception("REG_PATH is null");
            try
            {
                Registry.SetValue(REG_PATH, setting, value);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public string RemoveFromMRU(string storeName, string f, bool save)
        {
            string sstore = GetSetting(storeName, "");
            int n = sstore.IndexOf(f + "\t", StringComparison.Ordinal);
            if (n >= 0)
                sstore = sstore.Replace(f + "\t", "");
            if (save)
                SaveSetting(storeName, sstore);
            return sstore;
        }

        public void SaveMRU(string storeName, string f)
        {
            string mru = f + "\t" + RemoveFromMRU(storeName, f, false);
            SaveSetting(storeName, mru);
        }

        public void SaveMRU(string storeName, dynamic store, string item)
        {
            if (store.Contains(item))
            {
                if (store[0].ToString() != item)
                {
                    store.Remove(item);
                    store.Insert(0, item);
                }
            }
            else
            {
                store.Insert(0, item);
            }
            var sb = new StringBuilder();
            foreach (var v in store)
            {
                sb.Append(v.ToString());
                sb.Append('\t');
            }
            SaveSetting(storeName, sb.ToString());
        }

        public void SaveMRU(string storeName, IList l)
        {
            string sData = l.Cast<object>().Aggregate("", (current, o) => current + o.ToString() + "\t");
            SaveSetting(storeName, sData);
        }
        public bool LoadMRU(string storeName, IList l)
        {
            string[] data;
            if (LoadMRU(storeName, out data, MRUMAX))
            {
                l.Clear();
                foreach (string s in data)
                    l.Add(s);
                return true;
            }
            return false;
        }

        public bool LoadMRU(string storeName, out string[] data, int maxCount)
        {
            string sData = GetSetting(storeName, "");
            if (sData.Length == 0)
            {
                data = null;
                return false;
            }
            string[] storage = sData.Split("\t".ToCharArray(), maxCount + 1, StringSplitOptions.RemoveEmptyEntries);
            data = storage.Length < maxCount ? storage : storage.Take(maxCount).ToArray();
            return true;
        }

        public void UpdateMRU(IList l, string mru)
        {
            if (l.Contains(mru))
                l.Remove(mru);
            l.Insert(0, mru);
        }
    }
}
