/*
 * Drives dynamic values, actuators and adjustments of the Demo VCU through the screen adapters as
 * the menu does; one test uses the BMS. The tests check what the views show and which request
 * bytes reach TestHw. xUnit builds a new instance per test, so the constructor opens Demo EV and
 * connects the VCU on a fresh TestHw each time, and Dispose stops the last view shown. Show
 * replaces the single Container's L1 menu and callback, so tests pick groups through ui.L1Selected
 * and then the view's SelectL2. TestHw logs each request and can refuse it or alter it before the
 * simulator sees it.
 */
using System.ComponentModel;
using System.Globalization;
using galvovik;
using MAUI;
using MAUI.Views;
using Microsoft.Maui.Controls;
using MileRa.Activity;
using MileRa.DataModel;
using MileRa.UIFlow;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// Dynamic Values, Actuators and Adjustments on the Demo ECU, driven through the screen adapters
/// (UIDynVal, UIActuators, UIAdjustments) and their views, as the menu runs them.
/// </summary>
[Collection("Session")]
public class DynValActuatorTests : IDisposable
{
    /// <summary>
    /// The Demo hardware, able to stand in for an ECU that refuses a request (Refuse gives the
    /// reply instead of the simulator) or for a tester that sends wrong bytes (Tamper).
    /// </summary>
    public class TestHw : HwSim
    {
        /// <summary>
        /// Refuse is asked first. A non-null reply is returned as it is, and the simulator never
        /// sees that request.
        /// </summary>
        public Func<byte[], ECUResponse> Refuse;
        /// <summary>
        /// Tamper replaces the bytes handed to the simulator, while Sent keeps the bytes as the
        /// tester sent them.
        /// </summary>
        public Func<byte[], byte[]> Tamper;
        public readonly List<byte[]> Sent = new List<byte[]>();

        public override ECUResponse GetECUResponse(ECURequest r)
        {
            byte[] req = r.req;
            // Requests are appended from session threads while Count reads from the test thread,
            // so both take the lock.
            lock (Sent) Sent.Add(req);
            var refused = Refuse?.Invoke(req);
            if (refused != null) return refused;
            if (Tamper != null)
                r = new ECURequest(r.FF, Tamper(req));
            return base.GetECUResponse(r);
        }

        public int Count(byte sid)
        {
            // Counts the logged requests whose first byte is sid, skipping empty ones.
            lock (Sent) return Sent.Count(s => s.Length > 0 && s[0] == sid);
        }

        public static ECUResponse Negative(byte sid, byte nrc)
        {
            // Builds the negative reply 7F sid nrc; Negative(0x22, 0x31) gives 7F 22 31.
            return new ECUResponse { IsPositive = false, ErrType = ECUResponse.ErrorType.NegativeResponse, ErrCode = nrc, Payload = new byte[] { 0x7F, sid, nrc } };
        }
    }

    /// <summary>
    /// The program's container, keeping the L1 menu it is given instead of showing it.
    /// </summary>
    class Container : MAUIContainer
    {
        /// <summary>
        /// The last menu and callback given to InitSubList; tests call L1Selected as a user
        /// choosing a group.
        /// </summary>
        public string[] L1;
        public SelectionHandler L1Selected;

        /// <summary>
        /// A bare ContentPage and a callback that does nothing are passed to the base.
        /// </summary>
        public Container() : base(new ContentPage(), (p, v, c) => { }) { }

        public override void InitSubList(string[] l, SelectionHandler calback)
        {
            L1 = l;
            L1Selected = calback;
        }
    }

    /// <summary>
    /// The VCU's hardware for the whole test; only requests over it are logged or refused.
    /// </summary>
    readonly TestHw hw = new TestHw();
    readonly Diagroot dr;
    readonly CommSession sess;
    readonly Container ui = new Container();
    /// <summary>
    /// The last view passed to Show, the one Dispose stops.
    /// </summary>
    IUIView shown;

    public DynValActuatorTests()
    {
        dr = TestData.OpenDemoEV();
        // The VCU session runs on hw, so every request from the VCU screens passes through TestHw.
        sess = TestData.Connect(dr, "VCU", hw);
    }

    /// <summary>
    /// The BMS's TestHw is not kept, so its requests do not reach hw.Sent and cannot be refused.
    /// </summary>
    void UseBMS()
    {
        // The Demo hardware serves one line at a time; the BMS talks K-Line.
        TestData.Connect(dr, "BMS", new TestHw());
    }

    public void Dispose()
    {
        shown?.Stop();
    }

    /// <summary>
    /// shown is set before Init, so Dispose still stops the view if Init or a later assertion
    /// throws. The result is null when the view is not a T.
    /// </summary>
    T Show<T>(IUIView v, EGroupType gt) where T : class
    {
        shown = v;
        v.Init(dr, gt);
        return v as T;
    }

    /// <summary>
    /// Waits up to ms (5 s by default) for f to turn true and returns whether it did.
    /// </summary>
    static bool Until(Func<bool> f, int ms = 5000) => SpinWait.SpinUntil(f, ms);

    // ---------------------------------------------------------------- dynamic values

    [Fact]
    public void DynamicValuesShowTheChosenGroupsWithUnitsAndKeepUpdating()
    {
        var adapter = Show<UIDynVal>(ui.DynVal, EGroupType.DynVal);
        var view = (ViewDynVal)adapter.Content.Widget;
        Assert.Equal(new[] { "Powertrain", "Battery", "Vehicle" }, ui.L1);

        // Choosing Powertrain must return true and fill L2 with its subgroups.
        Assert.True(ui.L1Selected("Powertrain"));
        Assert.Equal(new[] { "Drive", "Thermal" }, view.L2Items);
        // The first group is chosen at once.
        Assert.Equal(new[] { ("Vehicle speed", "km/h"), ("Motor speed", "rpm") }, view.Rows.Select(r => (r.Name, r.Unit)));
        Assert.True(Until(() => view.Rows.All(r => !string.IsNullOrEmpty(r.Value))), "no values read");

        // Values keep coming while shown: the Demo ECU's live values move every 250 ms.
        var seen = new HashSet<string>();
        // The distinct values of the first row are collected. Three of them within 5 s show that
        // reading goes on.
        PropertyChangedEventHandler h = (s, e) => { lock (seen) seen.Add(((DynModelClass)s).Value); };
        view.Rows[0].PropertyChanged += h;
        Assert.True(Until(() => { lock (seen) return seen.Count >= 3; }, 5000), "the values are not updated");
        view.Rows[0].PropertyChanged -= h;
        // Each collected value must parse as a number under the current culture.
        Assert.All(seen, v => Assert.True(double.TryParse(v, out _), v));

        view.SelectL2("Thermal");
        Assert.Equal(new[] { ("Coolant temperature", "°C"), ("Radiator fan duty", "%") }, view.Rows.Select(r => (r.Name, r.Unit)));
        Assert.True(Until(() => view.Rows.All(r => !string.IsNullOrEmpty(r.Value))));

        Assert.True(ui.L1Selected("Vehicle"));
        Assert.Equal(new[] { "Settings" }, view.L2Items);
        Assert.Equal(new[] { ("VIN", ""), ("Idle speed", "rpm") }, view.Rows.Select(r => (r.Name, r.Unit)));
        // Only idle speed is waited for; the VIN row is then expected to hold the stored VIN
        // already.
        Assert.True(Until(() => view.Rows[1].Value == "800"));
        Assert.Equal("MLRDEMO0123456789", view.Rows[0].Value);
    }

    [Fact]
    public void LeavingDynamicValuesStopsTheReading()
    {
        var adapter = Show<UIDynVal>(ui.DynVal, EGroupType.DynVal);
        var view = (ViewDynVal)adapter.Content.Widget;
        ui.L1Selected("Battery");
        Assert.Equal(new[] { "State of charge", "12 V battery voltage", "Charge plug" }.OrderBy(x => x), view.Rows.Select(r => r.Name).OrderBy(x => x));
        // More than ten reads by identifier show the polling is running before Stop.
        Assert.True(Until(() => hw.Count(0x22) > 10), "not reading");

        adapter.Stop();
        int reads = hw.Count(0x22);
        Thread.Sleep(500);
        // The count taken after Stop must not grow over the next 500 ms.
        Assert.Equal(reads, hw.Count(0x22));
    }

    [Fact]
    public void ChoosingGroupsOneRightAfterAnotherEndsEachReading()
    {
        var adapter = Show<UIDynVal>(ui.DynVal, EGroupType.DynVal);
        var view = (ViewDynVal)adapter.Content.Widget;
        ui.L1Selected("Powertrain");
        // Fifty alternating L2 choices run from a background thread. If one choice blocks on the
        // previous group's reading, Join gives up after 20 s, and the background thread does not
        // keep the process alive.
        var th = new Thread(() =>
        {
            for (int i = 0; i < 50; i++) view.SelectL2(i % 2 == 0 ? "Thermal" : "Drive");
        }) { IsBackground = true };
        th.Start();
        Assert.True(th.Join(20000), "a group's reading did not end");
    }

    [Fact]
    public void RtnDynValReadsEachRequestOnceAndReportsEveryValue()
    {
        var ecu = dr.ActiveECU.GetECU();
        var dyns = new[] { "VehSpeed", "IdleRpm", "VIN" }.Select(m => ecu.GetDynValPar(m)).ToList();
        var rtn = new RtnDynVal(dyns, true);
        var got = new Dictionary<string, string>();
        rtn.Valchanged += (m, v) => got[m] = v;
        rtn.Init(sess);
        // Init runs twice, yet one ExecSync must send exactly three 0x22 requests, one per value.
        rtn.Init(sess);
        int before = hw.Count(0x22);
        Assert.True(rtn.ExecSync(sess));
        Assert.Equal(3, hw.Count(0x22) - before);
        Assert.Equal(new[] { "IdleRpm", "VIN", "VehSpeed" }, got.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal("800", got["IdleRpm"]);
        // The IdleRpm frame 62 01 10 03 20 holds 0x0320 = 800 after DID 0110.
        Assert.Equal(new byte[] { 0x62, 0x01, 0x10, 0x03, 0x20 }, dyns[1].Frame);

        // Refusing only DID 0110 with NRC 0x31 fails the whole ExecSync, and Resp carries the NRC
        // text.
        hw.Refuse = r => r[0] == 0x22 && r[1] == 0x01 && r[2] == 0x10 ? TestHw.Negative(0x22, 0x31) : null;
        Assert.False(rtn.ExecSync(sess));
        Assert.Equal("NRC[31]: Request Out Of Range", rtn.Resp.Result);
    }

    /// <summary>
    /// Signed, scaled and VIN values on their own, under a culture with a decimal comma.
    /// </summary>
    [Fact]
    public void ValuesDecodeAndEncodeByTheirLayout()
    {
        // Builds a lone DynVal at byte 0 from bit length, bit position, mask and formula. The
        // tests use mask "-" for signed values and "#VIN" for text.
        static DynVal Dyn(string bitLen, string bitPos, string mask, string formula = "1,0") => new DynVal(new DorvoRia.cDynVal
        {
            ResByteConfig = new DorvoRia.cByteConfig { BytePos = "0", BitLen = bitLen, BitPos = bitPos },
            BitMask = mask, Formula = formula, Unit = "", Mnemonic = "T"
        }, new ECUVariant());
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes a decimal comma. The finally block restores the previous culture for other
        // tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The 12 bits of 0F FE are 0xFFE, which is -2 in two's complement.
            var d = Dyn("12", "0", "-");
            Assert.True(d.Apply(new byte[] { 0x0F, 0xFE }));
            Assert.Equal("-2", d.Value);
            // Bits 4 to 7 of 0xE0 are 0b1110, which is -2 as a signed 4-bit value.
            d = Dyn("4", "4", "-");
            Assert.True(d.Apply(new byte[] { 0xE0 }));
            Assert.Equal("-2", d.Value);
            // Formula 0.5,-40 gives 130 * 0.5 - 40 = 25. ApplyConv with 0.5:-40 gives 100 * 0.5 -
            // 40 = 10.
            d = Dyn("8", "0", "0", "0.5,-40");
            Assert.True(d.Apply(new byte[] { 130 }));
            Assert.Equal("25", d.Value);
            Assert.Equal(10, IRoutineParam.ApplyConv("0.5:-40", "100"));

            var req = new byte[2];
            // Reverse encodes -2 into 16 bits as FF FE.
            Dyn("16", "0", "-").Reverse(req, "-2");
            Assert.Equal(new byte[] { 0xFF, 0xFE }, req);

            d = Dyn("24", "0", "#VIN");
            // From offset 3 of the ASCII "62 ABC", the 24 bits read as ABC. The single byte 0x41
            // is too short for 24 bits, so Apply fails.
            Assert.True(d.Apply(System.Text.Encoding.ASCII.GetBytes("62 ABC"), 3));
            Assert.Equal("ABC", d.Value);
            Assert.False(d.Apply(new byte[] { 0x41 }));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    // ---------------------------------------------------------------- actuators

    /// <summary>
    /// Each actuator form of the database on the Demo VCU: the status seen while it runs and the
    /// status and result it ends with. The forms that run until stopped are stopped.
    /// </summary>
    [Theory]
    [InlineData("Cooling", "Pump", "Coolant pump", "Started", true, "Completed")]
    [InlineData("Cooling", "Pump", "Coolant pump, 5 s", "Remaining", false, "Completed")]
    [InlineData("Cooling", "Cycle", "Cooling cycle, 4 s", "Remaining", false, "Completed")]
    [InlineData("Cooling", "Cycle", "Cooling cycle, set time", "Remaining", false, "Completed")]
    [InlineData("Brakes", "Bleeding", "Brake bleeding", "Running", false, "Completed")]
    [InlineData("Brakes", "Bleeding", "Brake bleeding (new)", "Running", false, "Completed")]
    public void EachActuatorFormRunsOnTheDemoEcu(string l1, string l2, string name, string running, bool stop, string end)
    {
        // Stop is used only for the form that runs until stopped; the timed forms must end by
        // themselves within 15 s.
        var (view, idx) = SelectActuator(l1, l2, name);
        // Watch records each Status change, so the running status must have been reported as an
        // event, not only seen by polling.
        var statuses = Watch(view.Rows[idx]);
        Assert.True(view.CanStart);

        var th = view.StartSelected();
        Assert.NotNull(th);
        // Status may be null before the first report, hence the ?? "".
        Assert.True(Until(() => (view.Rows[idx].Status ?? "").StartsWith(running)), "status: " + view.Rows[idx].Status);
        if (stop)
            view.StopRunning();
        Assert.True(th.Join(15000), "still running: " + view.Rows[idx].Status);

        Assert.Equal(end, view.Rows[idx].Status);
        Assert.Equal("Success", view.Rows[idx].Result);
        Assert.Contains(statuses, s => s.StartsWith(running));
    }

    [Fact]
    public void StopEndsARunningActuatorAndATimedOneThatMayNotStopRunsOn()
    {
        var (view, idx) = SelectActuator("Cooling", "Cycle", "Cooling cycle, 4 s");
        var th = view.StartSelected();
        Assert.True(Until(() => (view.Rows[idx].Status ?? "").StartsWith("Remaining")));
        var t0 = DateTime.Now;
        // The 4 s cycle must end within 2 s of Stop, show Stopped, and send the routine stop 31 02
        // F0 03.
        view.StopRunning();
        Assert.True(th.Join(3000));
        Assert.True((DateTime.Now - t0).TotalSeconds < 2);
        Assert.Equal("Stopped", view.Rows[idx].Status);
        Assert.Contains(hw.Sent, r => r.Length >= 4 && r[0] == 0x31 && r[1] == 0x02 && r[2] == 0xF0 && r[3] == 0x03);

        // Start-timer-result has no stop: Stop does not end it early.
        (view, idx) = SelectActuator("Cooling", "Pump", "Coolant pump, 5 s");
        th = view.StartSelected();
        Assert.True(Until(() => (view.Rows[idx].Status ?? "").StartsWith("Remaining")));
        view.StopRunning();
        // Stop leaves the 5 s pump running: Join must still fail after 1 s and succeed within 8 s
        // more.
        Assert.False(th.Join(1000));
        Assert.True(th.Join(8000));
        Assert.Equal("Completed", view.Rows[idx].Status);
    }

    [Fact]
    public void AValueSetOnAStartStopSetActuatorReachesTheEcu()
    {
        var (view, idx) = SelectActuator("Cooling", "Fan", "Radiator fan");
        // The selected actuator shows a value control, which is set while the actuator runs.
        Assert.True(view.ValueControl.IsShown, "no value control for the selected actuator");

        var th = view.StartSelected();
        Assert.True(Until(() => view.Rows[idx].Status == "Started"));
        view.ValueControl.UserSet("40");
        // Setting 40 must show Set: 40 with result 40, and FanDuty read back must give 40.
        Assert.True(Until(() => view.Rows[idx].Status == "Set: 40"), "status: " + view.Rows[idx].Status);
        Assert.Equal("40", view.Rows[idx].Result);
        Assert.Equal("40", Read("FanDuty"));

        view.StopRunning();
        Assert.True(th.Join(3000));
        Assert.Equal("Completed", view.Rows[idx].Status);
        // After Stop, the request 2F F0 10 00 must be among those sent.
        Assert.Contains(hw.Sent, r => r.Length >= 4 && r[0] == 0x2F && r[1] == 0xF0 && r[2] == 0x10 && r[3] == 0x00);
    }

    [Fact]
    public void TheOnOffControlOfTheBmsContactorSwitchesIt()
    {
        // The BMS is connected before its screen is opened; the contactor then takes 1 and 0, each
        // confirmed by its Set status.
        UseBMS();
        var (view, idx) = SelectActuator("Battery", "Contactor", "Main contactor");
        Assert.True(view.ValueControl.IsShown);
        var th = view.StartSelected();
        Assert.True(Until(() => view.Rows[idx].Status == "Started"), "status: " + view.Rows[idx].Status + " " + view.Rows[idx].Result);
        view.ValueControl.UserSet("1");
        Assert.True(Until(() => view.Rows[idx].Status == "Set: 1"), "status: " + view.Rows[idx].Status);
        view.ValueControl.UserSet("0");
        Assert.True(Until(() => view.Rows[idx].Status == "Set: 0"), "status: " + view.Rows[idx].Status);
        view.StopRunning();
        Assert.True(th.Join(3000));
        Assert.Equal("Completed", view.Rows[idx].Status);
    }

    [Fact]
    public void TheFillPumpIsSwitchedOffWhenTheEvacuationResultCannotBeRead()
    {
        var ecu = dr.ActiveECU.GetECU();
        var act = ecu.GetActuator("ActEvac");
        // ActEvac gets the time entries 1 and 0, and the result request 31 03 F0 04 is refused
        // with NRC 0x22.
        act.time.AddRange(new[] { "1", "0" });
        hw.Refuse = r => r.Length >= 4 && r[0] == 0x31 && r[1] == 0x03 && r[2] == 0xF0 && r[3] == 0x04 ? TestHw.Negative(0x31, 0x22) : null;
        // The run must fail with Get Result: Failed, yet 31 02 F0 01 must still have been sent,
        // which the test takes as the fill pump switched off.
        Assert.False(new RtnActuator(dr, act, ecu.GetActuator("ActEvacPump"), null).ExecSync2(sess));
        Assert.Equal("Get Result: Failed", act.Status);
        Assert.Contains(hw.Sent, r => r.Length >= 4 && r[0] == 0x31 && r[1] == 0x02 && r[2] == 0xF0 && r[3] == 0x01);
    }

    [Fact]
    public void AWrongSeedKeyIsRefusedWithItsReason()
    {
        // Tamper flips the first key byte of a 6-byte 27 02 request, so the ECU gets a wrong key
        // while Sent keeps the one the tester sent.
        hw.Tamper = r => r.Length == 6 && r[0] == 0x27 && r[1] == 0x02 ? new byte[] { 0x27, 0x02, (byte)~r[2], r[3], r[4], r[5] } : r;
        var (view, idx) = SelectActuator("Cooling", "Pump", "Coolant pump");
        var th = view.StartSelected();
        Assert.True(th.Join(5000));
        Assert.Equal("Failed", view.Rows[idx].Status);
        Assert.Contains("NRC[35]: Invalid Key", view.Rows[idx].Result);
        // No routine request (0x31) may follow the refused key.
        Assert.DoesNotContain(hw.Sent, r => r[0] == 0x31);
    }

    [Fact]
    public void SeedKeyLoaderUnlocksWithTheLibraryAndSaysWhyItCannot()
    {
        var ecu = dr.ActiveECU.GetECU();
        var cp = ecu.GetCommParam(eCommParamType.SKDll1);
        var skl = new SeedKeyLoader();
        // The library named by the SKDll1 parameter must load and unlock; the key comes back as
        // four hex bytes separated by spaces.
        Assert.True(skl.LoadDll(cp));
        Assert.True(skl.Execute(dr, out string key, out var resp), key);
        Assert.True(resp.IsPositive);
        Assert.Matches("^[0-9A-F]{2}( [0-9A-F]{2}){3}$", key);

        // Every 0x27 request is refused with NRC 0x22, and the message and resp.Result must both
        // give that reason.
        hw.Refuse = r => r[0] == 0x27 ? TestHw.Negative(0x27, 0x22) : null;
        Assert.False(skl.Execute(dr, out string msg, out resp));
        Assert.Equal("Seed request refused: NRC[22]: Conditions Not Correct", msg);
        Assert.Equal(msg, resp.Result);
        hw.Refuse = null;

        // A copy of the parameter that names NoSuchSeedKey fails to load, and Execute then reports
        // the missing .dll.
        var missing = new DorvoRia.cCommParam { ParamType = cp.ParamType, Service = cp.Service, RequestParam = cp.RequestParam, Routine = "NoSuchSeedKey" };
        Assert.False(skl.LoadDll(missing));
        Assert.False(skl.Execute(dr, out msg, out resp));
        Assert.Equal("Seed-key library NoSuchSeedKey.dll not found", msg);
        Assert.Equal(msg, resp.Result);
    }

    [Fact]
    public void TheValueControlReportsEachValueOnce()
    {
        var c = new MAUI.CustomControls.UCActControl();
        var got = new List<string>();
        c.ValueChanged = got.Add;

        // BIN:0:1 shows the control, and each UserSet is reported exactly once, in order, even
        // when a value comes back.
        c.SetUIParam("BIN:0:1");
        Assert.True(c.IsShown);
        c.UserSet("1");
        c.UserSet("0");
        c.UserSet("1");
        Assert.Equal(new[] { "1", "0", "1" }, got);

        got.Clear();
        // For a slider from 600 to 1200 in steps of 50, 700 is reported as given and 5000 is
        // reported as 1200.
        c.SetUIParam("SLI:600:1200:50");
        c.UserSet("700");
        c.UserSet("5000");
        Assert.Equal(new[] { "700", "1200" }, got);
        // With new slider parameters, GetVal gives 0, not the earlier 1200.
        c.SetUIParam("SLI:0:100:10");
        Assert.Equal("0", c.GetVal());

        // An empty parameter hides the control.
        c.SetUIParam("");
        Assert.False(c.IsShown);
    }

    // ---------------------------------------------------------------- adjustments

    [Fact]
    public void AnAdjustedValueIsReadBackAndARefusalShowsItsText()
    {
        var adapter = Show<UIAdjustments>(ui.Adjustment, EGroupType.Adjustment);
        var view = (ViewAdjustments)adapter.Content.Widget;
        Assert.Equal(new[] { "Vehicle" }, ui.L1);
        ui.L1Selected("Vehicle");
        Assert.Equal(new[] { "Settings" }, view.L2Items);
        Assert.Equal(new[] { ("Idle speed", "800", "rpm"), ("VIN", "MLRDEMO0123456789", "") }, view.Rows.Select(r => (r.Name, r.Value, r.Unit)));

        view.SelectRow(0);
        Assert.True(view.ValueControl.IsShown);
        Assert.Equal("800", view.ValueControl.GetVal());
        // WriteSelected returns a thread; once it ends, the row and a fresh read must both give
        // 950.
        Assert.True(view.WriteSelected("950").Join(5000));
        Assert.Equal("950", view.Rows[0].Value);
        Assert.Equal("950", Read("IdleRpm"));

        // An ECU that takes idle speeds up to 1200 rpm only.
        hw.Refuse = r => r.Length == 5 && r[0] == 0x2E && r[1] == 0x01 && r[2] == 0x10 && ((r[3] << 8) | r[4]) > 1200 ? TestHw.Negative(0x2E, 0x31) : null;
        // 1500 is 0x05DC, above 1200, so the write is refused with NRC 0x31. The row then shows
        // the NRC text while the ECU keeps 950.
        Assert.True(view.WriteSelected("1500").Join(5000));
        Assert.Equal("NRC[31]: Request Out Of Range", view.Rows[0].Value);
        Assert.Equal("950", Read("IdleRpm"));

        view.SelectRow(1);
        // On the VIN row, setting the control writes at once; the row and a read-back must both
        // give the new VIN.
        view.ValueControl.UserSet("WVWZZZ1JZXW000001");
        Assert.True(Until(() => view.Rows[1].Value == "WVWZZZ1JZXW000001"), view.Rows[1].Value);
        Assert.Equal("WVWZZZ1JZXW000001", Read("VIN"));
    }

    [Fact]
    public void ActuatorAndAdjustmentScreensListTheirOwnGroups()
    {
        // Each Show replaces the L1 menu, so every screen's groups are checked right after it is
        // shown.
        var act = Show<UIActuators>(ui.Actuator, EGroupType.Actuator);
        Assert.Equal(new[] { "Cooling", "Brakes" }, ui.L1);
        var adj = Show<UIAdjustments>(ui.Adjustment, EGroupType.Adjustment);
        Assert.Equal(new[] { "Vehicle" }, ui.L1);
        var dyn = Show<UIDynVal>(ui.DynVal, EGroupType.DynVal);
        Assert.Equal(new[] { "Powertrain", "Battery", "Vehicle" }, ui.L1);
    }

    // ---------------------------------------------------------------- helpers

    (ViewActuators, int) SelectActuator(string l1, string l2, string name)
    {
        var adapter = Show<UIActuators>(ui.Actuator, EGroupType.Actuator);
        var view = (ViewActuators)adapter.Content.Widget;
        // Opens the actuator screen, chooses l1 and l2, finds the row by name and selects it. It
        // fails with the row names when the name is absent.
        Assert.True(ui.L1Selected(l1));
        view.SelectL2(l2);
        int idx = view.Rows.Select(r => r.Name).ToList().IndexOf(name);
        Assert.True(idx >= 0, name + " not in " + string.Join(", ", view.Rows.Select(r => r.Name)));
        view.SelectActuator(idx);
        return (view, idx);
    }

    static List<string> Watch(ActuatorsClass row)
    {
        var l = new List<string>();
        // Only Status changes are kept, with null stored as an empty string, under a lock on the
        // list.
        row.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ActuatorsClass.Status)) lock (l) l.Add(row.Status ?? "");
        };
        return l;
    }

    string Read(string mnemonic)
    {
        // Reads one mnemonic through the session ECUSession gives for the active ECU and returns
        // the last value Valchanged reported, or null if none came.
        var d = dr.ActiveECU.GetECU().GetDynValPar(mnemonic);
        var rtn = new RtnDynVal(new[] { d });
        string v = null;
        rtn.Valchanged += (m, x) => v = x;
        rtn.Init(ECUSession.GetSession(dr.ActiveECU));
        Assert.True(rtn.ExecSync(ECUSession.GetSession(dr.ActiveECU)));
        return v;
    }
}
