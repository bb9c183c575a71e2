using System.Collections.Generic;
using DorvoRia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalverel.AutoUpdate
{
    public class VerJson : DiagElement
    {
        [JsonIgnore]
        public readonly bool IsValid = false;

        public VerJson(string file, string json)
        {
            try
            {
                IsValid = ParseJson(file, json);
            }
            catch
            {
            }
        }

        public string Ver { get; set; }
        public string Dir { get; set; }
    }

    public class FileJson : DiagElement
    {
        public string Name { get; set; }
        public string Hash { get; set; }
    }

    public class FilesList : DiagElement
    {
        [JsonIgnore]
        public readonly bool IsValid;

        public FilesList(string file, string json)
        {
            try
            {
                IsValid = ParseJson(file, json);
            }
            catch
            {
            }

            // With no Files array there is nothing to filter, and IsValid keeps whatever parsing
            // produced.
            if (Files == null)
                return;

            FilterList();
        }

        /// <summary>
        /// Keeps the first entry for each name, in the original order. A later duplicate matters
        /// only when its hash is "-", which marks the kept entry for deletion. Example: a/h1, b/h2,
        /// a/- becomes a/-, b/h2.
        /// </summary>
        private void FilterList()
        {
            var D = new Dictionary<string, FileJson>();
            var L = new List<FileJson>();
            foreach (var f in Files)
                if (!D.ContainsKey(f.Name))
                {
                    D.Add(f.Name, f);
                    L.Add(f);
                }
                else if (f.Hash == "-")
                {
                    D[f.Name].Hash = "-";
                }

            Files = L.ToArray();
        }

        public FileJson[] Files { get; set; }

        internal bool CheckHash(string path, FileJson s)
        {
            // A ".jsonx" entry is checked under its name without that suffix, so "db.jsonx" maps
            // to path/db.
            var runtimeName = s.Name.EndsWith(".jsonx") ? s.Name.Substring(0, s.Name.Length - 6) : s.Name;

            var f = path + "/" + runtimeName;
            // A "-" hash means remove the target. The method returns true whether or not anything
            // was deleted.
            if (s.Hash == "-")
            {
                if (IsUnderBase(path, f))
                    SafeDelete(f);
                return true;
            }

            if (!System.IO.File.Exists(f))
                return false;

            // Otherwise the file must exist, and Hash.GetHash must produce exactly the listed
            // string, compared case-sensitively.
            var h = Hash.GetHash(f);
            return s.Hash == h;
        }

        private static bool IsUnderBase(string basePath, string f)
        {
            try
            {
                var target = (f.EndsWith("/*") || f.EndsWith("\\*")) ? f.Substring(0, f.Length - 2) : f;
                var root = System.IO.Path.GetFullPath(basePath + "/").TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                var full = System.IO.Path.GetFullPath(target);
                return full.Length > root.Length && full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        private void SafeDelete(string f)
        {
            try
            {
                if (f.EndsWith("/*") || f.EndsWith("\\*"))
                {
                    var d = f.Substring(0, f.Length - 2);
                    if (System.IO.Directory.Exists(d))
                    {
                        var l = new List<string>();
                        foreach (var e in System.IO.Directory.EnumerateDirectories(d))
                            l.Add(e);
                        foreach (var e in l)
                            SafeDelete(e + "/*");
                        l.Clear();
                        foreach (var e in System.IO.Directory.EnumerateFiles(d))
                            l.Add(e);
                        foreach (var e in l)
                            SafeDelete(e);
                        System.IO.Directory.Delete(d);
                    }

                    return;
                }

                if (System.IO.File.Exists(f))
                    System.IO.File.Delete(f);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
            }
        }
    }
}
