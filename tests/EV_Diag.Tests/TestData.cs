namespace EV_Diag.Tests;

/// <summary>
/// The shipped database for tests: a fresh copy at EV-Diag/AppData under the test output's
/// xdg-data folder, which XDG_DATA_HOME then names. Call Init before anything touches
/// MileRa.DataModel.AppData, whose static constructor reads the data root once.
/// </summary>
public static class TestData
{
    static readonly object gate = new object();
    static string root;

    /// <summary>
    /// Copies the database once and returns the copy's AppData folder, ending with '/'.
    /// </summary>
    public static string Init()
    {
        lock (gate)
        {
            if (root != null)
                return root;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AppData", "DiagRoot.json")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("AppData/DiagRoot.json");
            string home = Path.Combine(AppContext.BaseDirectory, "xdg-data");
            if (Directory.Exists(home))
                Directory.Delete(home, true);
            string src = Path.Combine(dir.FullName, "AppData");
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(home, "EV-Diag", "AppData", Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            root = Path.Combine(home, "EV-Diag", "AppData") + "/";
            return root;
        }
    }
}
