/*
 * Each test installs a dispatcher and opens the Demo EV through TestData, with a licence name and
 * company and a registration number that report lines and the record file name later carry.
 * Connect opens the named ECU, and each test wraps a view in its UI adapter, calls Init with the
 * Diagroot and reads the result back as strings. Private tap handlers are invoked by reflection.
 * RunPending flushes status text queued on the view's dispatcher.
 */
using System.Reflection;
using DorvoRia;
using MAUI;
using MAUI.Views;
using Microsoft.Maui.Controls;
using MileRa.Activity;
using MileRa.DataModel;
using MileRa.UIFlow;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// Read Info, DTC, DTC History, Generate Report and Record on the Demo ECU through their adapters
/// and views, each test on its own Demo hardware.
/// </summary>
[Collection("Session")]
public class IdentDtcReportRecordTests : IDisposable
{
    readonly Diagroot dr;

    public IdentDtcReportRecordTests()
    {
        Host.Dispatcher.Install();
        dr = TestData.OpenDemoEV();
        DiagData.Lic = new Dalverel.AutoUpdate.Lic { Name = "Tester", Company = "Acme" };
        dr.ActiveVeh.RegNo = "KA01";
    }

    public void Dispose()
    {
        // Only the active ECU's session is closed, which is why the test that switches away from
        // VCU closes that session itself.
        ECUSession.Close(dr.ActiveECU);
    }

    void Connect(string ecu, galvovik.HwSim hw = null) => TestData.Connect(dr, ecu, hw ?? new galvovik.HwSim());

    /// <summary>
    /// Items are turned into strings as they are enumerated: identification rows as Name=Value, DTC
    /// rows as Code|Text|Status, and anything else through ToString.
    /// </summary>
    static IEnumerable<string> Rows(Element view, string list)
    {
        foreach (var m in ((CollectionView)view.FindByName(list)).ItemsSource)
            yield return m switch
            {
                IdentModelClass i => i.Name + "=" + i.Value,
                MAUI.Views.DTCModelClass d => d.Code + "|" + d.Text + "|" + d.Status,
                _ => m.ToString(),
            };
    }

    static void Tap(ViewDtcs view, MAUI.Views.DTCModelClass row)
    {
        typeof(ViewDtcs).GetMethod("OnBorderTapped", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { new Border { BindingContext = row }, EventArgs.Empty });
    }

    static void RunPending(BindableObject view)
    {
        ((Host.Dispatcher)view.Dispatcher).RunPending(TimeSpan.Zero);
    }

    [Fact]
    public void ReadInfoShowsEveryIdentificationAndTheCodes()
    {
        Connect("VCU");
        var view = new ViewIdent();
        new UIIdent(view).Init(dr, null);
        Assert.Equal(new[] { "ECU Serial Number=123456", "Software Version=202", "Hardware Version=3" }, Rows(view, "collectionViewVehicle"));
        Assert.Equal(new[] { "P0A80_00|Replace hybrid/EV battery pack|Active", "P0562_00|System voltage low|Active" }, Rows(view, "collectionDtc"));
    }

    [Fact]
    public void SelectingAnEcuByNameMakesItTheActiveOne()
    {
        // No Connect has run yet, but selecting BMS by name already makes it the active ECU, with
        // id $10.
        new ViewIdent().SelectECUCommand.Execute("BMS");
        Assert.Equal("$10", dr.ActiveECU.ECUId);
        Connect("VCU");
        var vcu = dr.ActiveECU;
        new ViewDtcs().SelectECUCommand.Execute("BMS");
        // Selecting through a DTC view after VCU is connected switches the active ECU, while the
        // VCU object taken before it keeps its name.
        Assert.Equal(("BMS", "$10", "VCU"), (dr.ActiveECU.ECUName, dr.ActiveECU.ECUId, vcu.ECUName));
        ECUSession.Close(vcu);
    }

    [Theory]
    [InlineData("VCU", "_00")]
    [InlineData("BMS", "")]
    public void DtcReadsTapsHistoryAndErase(string ecu, string sfx)
    {
        Connect(ecu);
        var view = new ViewDtcs { ShowErase = true };
        var ui = new UIDTC(view);
        ui.Init(dr, null);
        Assert.Equal(new[] { "P0A80" + sfx + "|Replace hybrid/EV battery pack|Active", "P0562" + sfx + "|System voltage low|Active" }, Rows(view, "collectionViewDtc1"));

        var row = ((IEnumerable<MAUI.Views.DTCModelClass>)((CollectionView)view.FindByName("collectionViewDtc1")).ItemsSource).First();
        Tap(view, row);
        Assert.Contains("35|°C", Rows(view, "collectionViewEnv").First());

        var hist = new ViewDtcs();
        // The second argument true makes this a history view, whose last row is a confirmed U0100
        // that is not among the current codes.
        new UIDTC(hist, true).Init(dr, null);
        Assert.Equal("U0100" + sfx + "|Lost communication with ECM/PCM|Confirmed", Rows(hist, "collectionViewDtc1").Last());

        ui.HandleActivity(UIEvent.EraseDTC, null);
        // After erasing, the list holds one placeholder row with a space for its code and an empty
        // status; tapping it leaves the environment list empty.
        Assert.Equal(new[] { " |No DTCs|" }, Rows(view, "collectionViewDtc1"));
        Tap(view, ((IEnumerable<MAUI.Views.DTCModelClass>)((CollectionView)view.FindByName("collectionViewDtc1")).ItemsSource).Single());
        Assert.Empty(Rows(view, "collectionViewEnv"));
    }

    [Fact]
    public void ErasingOneEcusCodesOnTheDemoHardwareLeavesTheOthers()
    {
        var hw = new galvovik.HwSim();
        Connect("VCU", hw);
        var ui = new UIDTC(new ViewDtcs());
        ui.Init(dr, null);
        ui.HandleActivity(UIEvent.EraseDTC, null);
        ECUSession.Close(dr.ActiveECU);
        Connect("BMS", hw);
        var view = new ViewDtcs();
        new UIDTC(view).Init(dr, null);
        // Both connections run over one HwSim, and BMS still reports its two codes after VCU's
        // codes were erased on it.
        Assert.Equal(2, Rows(view, "collectionViewDtc1").Count());
    }

    [Fact]
    public void ReportShowsUserVehicleIdentCodesAndValues()
    {
        Connect("VCU");
        var view = new ViewReport();
        new UIReport(view).Init(dr, null);
        var rows = view.Rows.Children.OfType<Label>().Select(l => l.Text).ToList();
        Assert.Contains("Created by: Tester, Acme", rows);
        Assert.Contains("Vehicle: Demo EV, KA01", rows);
        Assert.Contains("ECU Serial Number: 123456", rows);
        Assert.Contains("2, P0562_00, System voltage low, Active", rows);
        Assert.Contains("VIN: MLRDEMO0123456789", rows);
        // The charge value is read live, so only its prefix and unit are checked.
        Assert.Contains(rows, r => r.StartsWith("State of charge: ") && r.EndsWith(" %"));
    }

    [Fact]
    public void RecordLogsRowsUntilStopped()
    {
        Connect("VCU");
        var view = new ViewRecord();
        var ui = new UIRecord(view);
        ui.Init(dr, null);
        view.UIEvent(UIEvent.Act1, 100);
        // Waits for the header and at least two logged rows before Act2 stops the recording; the
        // lock clears once it has stopped.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(view.LogFile) && File.ReadAllLines(view.LogFile).Length > 2, 5000));
        view.UIEvent(UIEvent.Act2, null);
        Assert.True(SpinWait.SpinUntil(() => !ui.IsLocked, 5000));

        var lines = File.ReadAllLines(view.LogFile);
        Assert.EndsWith("/Record/Tester_Demo Motors_Demo EV_KA01.csv", view.LogFile);
        Assert.Equal("Time(ms),VehSpeed,MotorSpeed,SOC", lines[0]);
        Assert.All(lines[1].Split(','), v => Assert.NotEmpty(v));
        // The line count taken after stopping must still hold 300 ms later, so no row is written
        // after Act2.
        Thread.Sleep(300);
        Assert.Equal(lines.Length, File.ReadAllLines(view.LogFile).Length);
        RunPending(view);
        Assert.Equal("Not running", view.Status.Text);
    }

    [Fact]
    public void RecordWithoutRecordValuesReportsNotRunning()
    {
        Connect("VCU");
        // With the RecDynVal group gone from the menu, starting records nothing: there is no log
        // file and no lock, and the status reads Not running.
        dr.ActiveECU.GetECU().Menu.Remove(EGroupType.RecDynVal);
        var view = new ViewRecord();
        var ui = new UIRecord(view);
        ui.Init(dr, null);
        view.UIEvent(UIEvent.Act1, 100);
        RunPending(view);
        Assert.False(ui.IsLocked);
        Assert.Null(view.LogFile);
        Assert.Equal("Not running", view.Status.Text);
    }

    [Fact]
    public void RecordWhoseValuesCannotBeReadReportsNotRunning()
    {
        Connect("VCU");
        // An unknown service name for SOC makes reading fail; the recording must still release its
        // lock within 5 s and report Not running.
        dr.ActiveECU.GetECU().GetDynValPar("SOC").Service = "NoSuchService";
        var view = new ViewRecord();
        var ui = new UIRecord(view);
        ui.Init(dr, null);
        view.UIEvent(UIEvent.Act1, 100);
        Assert.True(SpinWait.SpinUntil(() => !ui.IsLocked, 5000));
        RunPending(view);
        Assert.Equal("Not running", view.Status.Text);
    }
}
