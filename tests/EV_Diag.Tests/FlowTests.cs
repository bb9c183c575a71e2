/*
 * Walks the diagnostics flow through the app's real pages on a test dispatcher. OpenDiagnostics
 * starts the app, pushes the Dashboard, invokes its private tap handler for the second menu item
 * and pumps until MainPage is current, then returns the vehicle selection widget that the tests
 * tap ECUs on. Call reaches private handlers by reflection. Pump runs queued dispatcher work in 20
 * ms slices until a condition holds or its time runs out. The checks cover the active ECU, its
 * session, the modal stack, the function menu and the active view.
 */
using System.Reflection;
using DorvoRia;
using MAUI;
using MAUI.CustomControls;
using MAUI.Page;
using MAUI.Views;
using MileRa.Activity;
using MileRa.DataModel;
using Microsoft.Maui.Controls;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// From the Dashboard's "ECU Diagnostics" to an ECU's function menu, on the Demo hardware.
/// </summary>
[Collection("Session")]
public class FlowTests
{
    Host.Dispatcher d;
    NavigationPage nav;
    MAUI.MainPage page;

    /// <summary>
    /// Finds the method by name among non-public instance methods only; a missing name leaves
    /// GetMethod null, and Invoke then throws NullReferenceException.
    /// </summary>
    static object Call(object target, string handler, params object[] args) =>
        target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

    /// <summary>
    /// The condition is checked before each 20 ms slice and once more in the final assert, so one
    /// that turns true on the last slice still passes; the default limit is 60 s.
    /// </summary>
    void Pump(Func<bool> until, int ms = 60000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!until() && DateTime.Now < end)
            d.RunPending(TimeSpan.FromMilliseconds(20));
        Assert.True(until());
    }

    ViewVehicleSelection OpenDiagnostics()
    {
        TestData.Init();
        d = Host.Dispatcher.Install();
        nav = (NavigationPage)Host.Dispatcher.StartApp().Page;
        var dash = new Dashboard();
        nav.PushAsync(dash);
        Call(dash, "OnItemTapped", new Border { BindingContext = dash.MenuItems[1] }, null);
        Pump(() => nav.CurrentPage is MainPage);
        page = (MainPage)nav.CurrentPage;
        Assert.Same(page.Container.VehSelection, page.Container.ActView);
        return (ViewVehicleSelection)page.Container.VehSelection.Content.Widget;
    }

    /// <summary>
    /// An ECU not in view.Items gets a new Item holding only its name, which is how the BadVCU test
    /// taps a unit that is not listed.
    /// </summary>
    void TapEcu(ViewVehicleSelection view, string ecu) =>
        Call(view, "OnEcuTapped", null, new TappedEventArgs(view.Items.FirstOrDefault(i => i.Name == ecu) ?? new ViewVehicleSelection.Item { Name = ecu }));

    /// <summary>
    /// Each child of menustacklayout is cast to Label; the result stays empty until a connection
    /// fills the menu, and the tests use that as their sign of being connected.
    /// </summary>
    string[] MainMenu() =>
        ((MainMenuControl)page.Container.DefaultMainList).FindByName<VerticalStackLayout>("menustacklayout").Children.Select(l => ((Label)l).Text).ToArray();

    [Fact]
    public void DiagnosticsOpensOnVehicleSelectionWithModelsImageAndEcus()
    {
        var view = OpenDiagnostics();
        Assert.Equal(new[] { "Demo EV", "Demo Van" }, view.FindByName<Picker>("myPicker").ItemsSource.Cast<string>());
        Assert.Equal(new[] { "VCU", "BMS" }, view.Items.Select(i => i.Name));
        Assert.EndsWith(".png", ((ImageViewModel)view.BindingContext).ImageUrl);
    }

    [Theory]
    [InlineData("VCU")]
    [InlineData("BMS")]
    public void SelectingAnEcuConnectsAndShowsItsFunctions(string ecu)
    {
        var view = OpenDiagnostics();
        // another unit, whose name begins with this one's, has its wake-up entry stored
        ((List<string>)typeof(ViewVehicleSelection).GetField("WkUpList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view)).Add(ecu + "2/x");
        TapEcu(view, ecu);
        Pump(() => MainMenu().Length > 0);
        var v = DiagData.DR.ActiveECU;
        Assert.Equal(ecu, v.ECUName);
        Assert.True(DiagData.DR.ActHw.HW2ECU);
        var expected = MileRa.UIFlow.Translator.GetFunctionArray(v.VisibleFunctions).ToList();
        // Special-function group names go right after the "Special Functions" entry: with [A,
        // Special Functions, B] and group [X, Y] the menu reads [A, Special Functions, X, Y, B];
        // if the entry is absent, IndexOf gives -1 and the names go first.
        expected.InsertRange(expected.IndexOf("Special Functions") + 1, v.GetECU().GetSplFuncGroup());
        Assert.Equal(expected, MainMenu());
    }

    [Fact]
    public void TheConnectionBarClosesOnceConnectedAndStopsWatching()
    {
        d = Host.Dispatcher.Install();
        var bar = new LoadingBar(new Diagroot { ActHw = new galvovik.HwSim { HW2ECU = true } });
        // The discarded Grid only gives the bar a Parent, and Pump then waits for that Parent to
        // be cleared.
        _ = new Grid { bar };
        Pump(() => bar.Parent == null, 5000);
        var t0 = DateTime.Now;
        d.RunPending(TimeSpan.FromMilliseconds(500));
        // If RunPending comes back in under 400 of its 500 ms, the test takes it as timer work
        // still queued by the closed bar.
        Assert.True((DateTime.Now - t0).TotalMilliseconds > 400, "the closed bar's timer still ticks");
    }

    [Fact]
    public void CancelDuringConnectionEndsTheSession()
    {
        TapEcu(OpenDiagnostics(), "VCU");
        // Captured before cancelling: the session has ended once GetSession returns a different
        // object for the active ECU.
        var sess = ECUSession.GetSession(DiagData.DR.ActiveECU);
        var spinner = Assert.IsType<LoadingPopup>(Assert.Single(nav.Navigation.ModalStack));
        Call(spinner, "ImageButton_Clicked", null, EventArgs.Empty);
        Pump(() => sess != ECUSession.GetSession(DiagData.DR.ActiveECU));
        Assert.Empty(nav.Navigation.ModalStack);
        Assert.Empty(MainMenu());
        Assert.Same(page.Container.VehSelection, page.Container.ActView);
    }

    [Fact]
    public void HomeEndsTheSessionAndReturnsToVehicleSelection()
    {
        TapEcu(OpenDiagnostics(), "VCU");
        Pump(() => page.Container.ActView == page.Container.Ident);
        var sess = ECUSession.GetSession(DiagData.DR.ActiveECU);
        Call(page.Container.Ident.Content.Widget, "Button_Close", new Button(), EventArgs.Empty);
        Pump(() => page.Container.ActView == page.Container.VehSelection);
        Assert.False(DiagData.DR.ActHw.HW2ECU);
        Pump(() => sess != ECUSession.GetSession(DiagData.DR.ActiveECU));
    }

    [Fact]
    public void ABrokenEcuEntryShowsTheLoadersErrorAndStaysOnVehicleSelection()
    {
        var view = OpenDiagnostics();
        var jo = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(TestData.Init() + "ECUList/VCU/ecu.json"));
        ((Newtonsoft.Json.Linq.JObject)jo["VariantList"][0]["DynValList"][0]).Remove("BitMask");
        Directory.CreateDirectory(TestData.Init() + "ECUList/BadVCU");
        File.WriteAllText(TestData.Init() + "ECUList/BadVCU/ecu.json", jo.ToString());
        // Cleared so that only an exception recorded during this tap counts; the check runs
        // without pumping, so the loader's failure must be recorded by the time TapEcu returns.
        DBG.LastEx = null;
        TapEcu(view, "BadVCU");
        Assert.IsType<InvalidDataEntryException>(DBG.LastEx);
        Assert.Empty(nav.Navigation.ModalStack);
        Assert.Same(page.Container.VehSelection, page.Container.ActView);
    }
}
