using MileRa.Activity;
using MileRa.DataModel;
using Xunit;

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

    /// <summary>The database opened as the program opens it (DiagData.Init), with the Demo EV 2024 chosen.</summary>
    public static Diagroot OpenDemoEV()
    {
        Init();
        DiagData.Init();
        var dr = DiagData.DR;
        dr.ActiveOEM = "Demo Motors";
        dr.SelectVehicle("Demo EV", "2024");
        return dr;
    }

    /// <summary>
    /// Chooses the ECU and opens its session on hw as the menu does; returns the session once the
    /// ECU answers.
    /// </summary>
    public static CommSession Connect(Diagroot dr, string ecu, galvovik.IHwLayer hw)
    {
        dr.SelectECU(ecu);
        dr.ActiveECU.GetECU();
        ECUSession.Init(hw);
        var s = ECUSession.GetSession(dr.ActiveECU);
        Assert.True(SpinWait.SpinUntil(() => s.Hw.HW2ECU, 10000), "no connection to " + ecu);
        return s;
    }
}
