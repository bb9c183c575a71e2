/*
 * Keeps string settings either in a registry key under the current user or, read-only, in a
 * key=value text file. FileSettings overrides the two virtual accessors, GetSetting and
 * SaveSetting. The typed reader and every recently-used-list helper call only those accessors, so
 * they work the same on either store. A recently-used list is stored as one string of
 * tab-terminated entries, newest first, and is cut to MRUMAX entries when it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace MileRa.DataModel
{
    static class SettingsManager
    {
        /// <summary>
        /// Shared registry-backed store. The hive name is part of the path because
        /// Registry.GetValue and SetValue take full key names.
        /// </summary>
        static public RegSettings Default = new RegSettings("HKEY_CURRENT_USER\\Software\\IVAECUDiag\\Settings");
        /// <summary>
        /// Read-only store filled once in the constructor, so later edits to the file are not seen.
        /// It is built with the protected constructor and leaves REG_PATH null, which is why it
        /// must override both accessors. A missing file makes File.ReadAllLines throw from the
        /// constructor.
        /// </summary>
        public class FileSettings : RegSettings
        {
            string _file;
            Dictionary<string, string> _store = new Dictionary<string, string>();
            public FileSettings(string file)
            {
                _file = file;
                Load(_file);
            }
            void Load(string file)
            {
                string[] lines = System.IO.File.ReadAllLines(file);
                foreach (var line in lines)
                {
                    if (String.IsNullOrWhiteSpace(line))
                        continue;

                    // A line is a comment only when ";" is its very first character, so an
                    // indented ";" line is parsed as a setting.
                    if (line.StartsWith(";"))
                        continue;

                    // Splits at the first "=" only, so values may contain "=": "Port = COM3=x"
                    // gives key "Port" and value "COM3=x". Lines without any "=" are dropped.
                    var fields = line.Split(new string[] { "=" }, 2, System.StringSplitOptions.None);
                    if (fields.Length != 2)
                        continue;

                    var setting = fields[0].Trim();

                    // When a key repeats, the later line wins.
                    if (_store.ContainsKey(setting))
                        _store[setting] = fields[1].Trim();
                    else
                        _store.Add(setting, fields[1].Trim());
                }
            }
            public override string GetSetting(string setting, string defvalue)
            {
                if (_store.ContainsKey(setting))
                    return _store[setting];
                else
                    return defvalue;
            }
            /// <summary>
            /// Nothing is written. The MRU helpers ignore this result, so their saves quietly have
            /// no effect on a file store.
            /// </summary>
            public override bool SaveSetting(string setting, object value)
            {
                return false;
            }
        }
        public class RegSettings
        {
            public readonly string REG_PATH;
            /// <summary>
            /// Applied only when reading through LoadMRU(storeName, IList). Writes do not trim the
            /// list.
            /// </summary>
            public const int MRUMAX = 20; //max most recently used items
            public RegSettings(string regpath)
            {
                REG_PATH = regpath;
            }
      
            protected RegSettings() { }
            /// <summary>
            /// Parses bool, int, byte and enum types and throws FormatException on text that does
            /// not parse. Any other T gets the string back unchanged, so GetSetting&lt;T&gt; works
            /// only for those types and for string.
            /// </summary>
            static public object GenericConvert<T>(string v)
            {
                if (typeof(T) == typeof(bool))
                    return bool.Parse(v);
                if (typeof(T) == typeof(int))
                    return int.Parse(v);
                if (typeof(T) == typeof(byte))
                    return byte.Parse(v);
                if (typeof(T).IsEnum)
                    return Enum.Parse(typeof(T), v);


                return v;
            }
            /// <summary>
            /// The default goes through ToString and is parsed back, so it must be non-null and
            /// must survive that round trip.
            /// </summary>
            public T GetSetting<T>(string setting, T defaultValue)
            {
                return (T)GenericConvert<T>(GetSetting(setting, defaultValue.ToString()));
            }

            private static string GetRegValue(string keyName, string valueName, string defvalue)
            {
                // Registry.GetValue returns null when the key itself is missing and returns
                // defvalue when only the value is missing. Both cases end in defvalue.
                var value = Registry.GetValue(keyName, valueName, defvalue);
                if (value == null)
                    return defvalue;
                return value.ToString();
            }

            public virtual string GetSetting(string setting, string defvalue)
            {
                if (String.IsNullOrEmpty(REG_PATH))
                    throw new Exception("REG_PATH is null");

                return GetRegValue(REG_PATH, setting, defvalue);
            }

            public virtual bool SaveSetting(string setting, object value)
            {
                if (String.IsNullOrEmpty(this.REG_PATH))
                    throw new Exception("REG_PATH is null");

                // Any failure to write, such as a denied key, is reported as false instead of
                // being thrown.
                try
                {
                    Registry.SetValue(this.REG_PATH, setting, value);
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Removes every occurrence of the item followed by its tab. For example, "a\tb\t" with
            /// f = "a" gives "b\t". The result is returned so that SaveMRU can prepend to it
            /// without saving twice.
            /// </summary>
            public string RemoveFromMRU(string storeName, string f, bool save)
            {
                var val = GetSetting(storeName, "");
                var i = val.IndexOf(f + "\t", StringComparison.Ordinal);
                if (i >= 0)
                    val = val.Replace(f + "\t", "");
                if (save)
                    SaveSetting(storeName, val);
                return val;
            }
            public void SaveMRU(string storeName, string f)
            {
                // Moves f to the front. For example, stored "b\ta\t" with f = "a" becomes
                // "a\tb\t".
                var val = f + "\t" + RemoveFromMRU(storeName, f, false);
                SaveSetting(storeName, val);
            }
            /// <summary>
            /// The store is bound at runtime and must offer Contains, an int indexer, Remove,
            /// Insert and enumeration. The item moves to the front, or is added there if new, and
            /// then the whole store is written back as tab-terminated entries.
            /// </summary>
            public void SaveMRU(string storeName, dynamic store, string item)
            {
                if (store.Contains(item))
                {
                    if (store[0] != item)
                    {
                        store.Remove(item);
                        store.Insert(0, item);
                    }
                }
                else
                    store.Insert(0, item);
                var sb = new StringBuilder();
                foreach (var f in store)
                {
                    sb.Append(f.ToString());
                    sb.Append('\t');
                }
                    
                SaveSetting(storeName, sb.ToString());
            }
            public void SaveMRU(string storeName, IList l)
            {
                // Writes the list in its current order without reordering it. A null element
                // becomes an empty entry, which LoadMRU later drops.
                var s = l.Cast<object>().Aggregate("", (current, o) => current + (o + "\t"));
                SaveSetting(storeName, s);
            }


            /// <summary>
            /// The list is cleared and refilled only when stored data exists. Otherwise it is left
            /// untouched and false is returned.
            /// </summary>
            public bool LoadMRU(string storeName, IList l)
            {
                if (LoadMRU(storeName, out var items, MRUMAX))
                {
                    l.Clear();
                    foreach (var r in items)
                        l.Add(r);
                    return true;
                }

                return false;
            }
            public bool LoadMRU(string storeName, out string[] data, int maxCount)
            {
                var stored = GetSetting(storeName, "");
                if (stored.Length == 0)
                {
                    data = null;
                    return false;
                }

                // Splitting into at most maxCount+1 pieces leaves any extra entries joined in the
                // last piece, and Take then drops that piece. With maxCount 2, "a\tb\tc\td\t"
                // yields a and b.
                var recent = stored.Split("\t".ToCharArray(), maxCount + 1, StringSplitOptions.RemoveEmptyEntries);
                data =
                    recent.Length < maxCount
                        ? recent
                        : recent.Take(maxCount).ToArray();

                return true;
            }
            /// <summary>
            /// Changes only the in-memory list and saves nothing. It applies no MRUMAX cap.
            /// </summary>
            public void UpdateMRU(IList l, string mru)
            {
                if (l.Contains(mru))
                    l.Remove(mru);
                l.Insert(0, mru);
            }
        }
    }
   
}
