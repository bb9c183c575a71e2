/*
 * The program's settings. On Windows SettingsManager.Default is the registry key
 * HKCU\Software\IVAECUDiag\Settings; elsewhere the registry throws PlatformNotSupportedException,
 * so Default is a FileSettings over settings.cfg in the data folder (MileRa.DataModel.AppData),
 * shipped in AppData/. A key missing from the store gives the caller's default.
 *
 * FileSettings is a key=value text file (';' starts a comment line). Like the registry it is read
 * and written: SaveSetting rewrites the file, keeping its other lines, and a read picks up a change
 * another process made to the file (the second instance's "BringToFront"). Without a data folder
 * it holds the saved values in memory only.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class SettingsManager
{
    public static SettingsManager.RegSettings Default;
    static SettingsManager()
    {
        if (OperatingSystem.IsWindows())
            Default = new RegSettings(@"HKEY_CURRENT_USER\Software\IVAECUDiag\Settings");
        else
            Default = new FileSettings(SettingsFile());
    }

    /// <summary>
    /// settings.cfg in the data folder; null when the data folder is missing.
    /// </summary>
    static string SettingsFile()
    {
        try
        {
            return MileRa.DataModel.AppData.GetSettingsFile();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public class FileSettings : RegSettings
    { 
        string _file;
        readonly object _lock = new object();
        DateTime _stamp;
        public FileSettings(string file)
        {
            _file = file;
            Load(_file);
        }

        /// <summary>
        /// The file read and written; null for a store kept in memory only.
        /// </summary>
        public string FileName => _file;

        private void Load(string file)
        {
            _store.Clear();
            if (file == null || !System.IO.File.Exists(file))
                return;
            _stamp = System.IO.File.GetLastWriteTimeUtc(file);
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

        /// <summary>
        /// Reads the file again when it changed since it was last read or written here.
        /// </summary>
        private void Refresh()
        {
            if (_file != null && System.IO.File.Exists(_file) && System.IO.File.GetLastWriteTimeUtc(_file) != _stamp)
                Load(_file);
        }

        Dictionary<string, string> _store = new Dictionary<string, string>();
        public override string GetSetting(string setting, string defvalue)
        {
            lock (_lock)
            {
                try
                {
                    Refresh();
                }
                catch (System.IO.IOException)
                {
                }
                if (_store.ContainsKey(setting))
                    return _store[setting];
                return defvalue;
            }
        }

        /// <summary>
        /// Stores the value and rewrites the file: the key's line is replaced, or added at the end.
        /// A value or key holding a line break, or '=' in the key, is refused (false).
        /// </summary>
        public override bool SaveSetting(string setting, object value)
        {
            string v = value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(setting) || setting.IndexOfAny(new[] { '=', '\r', '\n' }) >= 0 || setting.Trim().StartsWith(";")
                || v.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                return false;
            setting = setting.Trim();
            v = v.Trim();
            lock (_lock)
            {
                try
                {
                    Refresh();
                    _store[setting] = v;
                    if (_file == null)
                        return true;
                    var lines = new List<string>(System.IO.File.Exists(_file) ? System.IO.File.ReadAllLines(_file) : new string[0]);
                    bool found = false;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (lines[i].StartsWith(";"))
                            continue;
                        string[] parts = lines[i].Split(new string[] { "=" }, 2, StringSplitOptions.None);
                        if (parts.Length == 2 && parts[0].Trim() == setting)
                        {
                            lines[i] = found ? null : setting + "=" + v;
                            found = true;
                        }
                    }
                    lines.RemoveAll(l => l == null);
                    if (!found)
                        lines.Add(setting + "=" + v);
                    string tmp = _file + ".tmp";
                    System.IO.File.WriteAllLines(tmp, lines);
                    System.IO.File.Move(tmp, _file, true);
                    _stamp = System.IO.File.GetLastWriteTimeUtc(_file);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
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
            int n = ("\t" + sstore).IndexOf("\t" + f + "\t", StringComparison.Ordinal);
            if (n >= 0)
                sstore = sstore.Remove(n, f.Length + 1);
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
