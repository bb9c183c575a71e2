/*
 * Runs each special function of the Demo VCU from start to finish against the test hardware of
 * DynValActuatorTests, which records requests in Sent and can answer chosen ones negatively
 * through Refuse. The constructor installs the host dispatcher, opens the Demo EV and connects the
 * VCU. Start inits a function and remembers it, so Dispose can stop it before the ECU session
 * closes. Until pumps a view's dispatcher while polling a condition, Stat reads the private
 * StatMsg, Click calls a private event handler, and All and Values read what a view shows. Bleed
 * records Repair bleeding output without any UI.
 */
using System.Reflection;
using MAUI;
using MAUI.CustomControls;
using MAUI.Views;
using Microsoft.Maui.Controls;
using MileRa.Activity;
using MileRa.DataModel;
using MileRa.UIFlow;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// The seven special functions of the Demo VCU through their adapters and views (Repair Bleeding
/// through its IView class, as its view's popups need the platform's main thread).
/// </summary>
[Collection("Session")]
public class SpecialFunctionTests : IDisposable
{
    readonly Diagroot dr;
    /// <summary>
    /// Sent is read under its own lock, because workers add requests while tests read them. Refuse
    /// is set to a function that returns a negative response for chosen requests and null for the
    /// rest.
    /// </summary>
    readonly DynValActuatorTests.TestHw hw = new DynValActuatorTests.TestHw();
    /// <summary>
    /// The function last passed to Start, which Dispose stops.
    /// </summary>
    IUIView fn;

    public SpecialFunctionTests()
    {
        Host.Dispatcher.Install();
        dr = TestData.OpenDemoEV();
        TestData.Connect(dr, "VCU", hw);
    }

    public void Dispose()
    {
        fn?.Stop();
        ECUSession.Close(dr.ActiveECU);
    }

    /// <summary>Inits the function on its view and pumps the view's dispatcher until done.</summary>
    T Start<T>(T f, string name) where T : IUIView
    {
        fn = f;
        f.Init(dr, name);
        return f;
    }

    static void Until(IUIView f, Func<bool> done, int ms = 20000)
    {
        // The cast needs the dispatcher installed in the constructor. RunPending runs queued view
        // work for up to 20 ms per round until done holds or the deadline passes.
        var d = (Host.Dispatcher)((BindableObject)f.Content.Widget).Dispatcher;
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end)
            d.RunPending(TimeSpan.FromMilliseconds(20));
        // done is checked once more so a condition met in the last round still passes; a failure
        // message shows the function's status.
        Assert.True(done(), "status: " + Stat(f));
    }

    static string Stat(object f)
    {
        // GetField with NonPublic does not find a base class's private field, so each type up the
        // chain is tried until one declares StatMsg; the result is null if none does.
        for (var t = f.GetType(); t != null; t = t.BaseType)
            if (t.GetField("StatMsg", BindingFlags.NonPublic | BindingFlags.Instance) is FieldInfo fi)
                return (string)fi.GetValue(f);
        return null;
    }

    /// <summary>
    /// Invokes the named private handler with sender (null by default) and EventArgs.Empty, as a
    /// button click would.
    /// </summary>
    static void Click(object view, string handler, object sender = null) =>
        view.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { sender, EventArgs.Empty });

    /// <summary>The last request sent that starts with the given bytes.</summary>
    byte[] LastSent(params byte[] head)
    {
        // Last throws when no request matches, which fails the test.
        lock (hw.Sent) return hw.Sent.Last(r => r.Take(head.Length).SequenceEqual(head));
    }

    /// <summary>
    /// Stop runs on the thread pool, so a Stop that hangs fails the test after 5 s instead of
    /// blocking it.
    /// </summary>
    static void Stops(IUIView f) => Assert.True(Task.Run(f.Stop).Wait(5000), "Stop blocks");

    static IEnumerable<T> All<T>(IUIView f) => ((Element)f.Content.Widget).GetVisualTreeDescendants().OfType<T>();

    static string[] Values(Element view, string list) =>
        ((CollectionView)view.FindByName(list)).ItemsSource.Cast<MesurementModelClass>().Select(m => m.Value).ToArray();

    [Fact]
    public void C3iReadsTheInjectorCodesAndWritesAChangedOne()
    {
        var f = Start(new UIC3i(new ViewC3i()), "Injector codes (C3i)");
        // Success plus four six-character entries means the read of all the injector codes has
        // finished.
        Until(f, () => All<Label>(f).Any(l => l.Text == "Success") && All<Entry>(f).Count(e => e.Text?.Length == 6) == 4);
        var inj = All<Entry>(f).ToArray();
        inj[1].Text = "ABC123";
        var codes = inj.Select(e => e.Text).ToArray();
        // Injector 2 gets ABC123; after the write its box is cleared, and a read must bring that
        // code back while the other three keep their read values.
        Click(f.Content.Widget, "btnWrite_Clicked");
        inj[1].Text = "";
        Click(f.Content.Widget, "btnRead_Clicked");
        Until(f, () => inj[1].Text == "ABC123");
        Assert.Equal(codes, inj.Select(e => e.Text));
    }

    [Fact]
    public void DpfReadsACasesValuesAndWritesThem()
    {
        var f = Start(new UIDPF(new ViewDPF()), "Particulate filter (DPF)");
        Until(f, () => All<Label>(f).Any(l => l.Text == "Read Success") && All<Entry>(f).Count() == 2);
        // Act2 with (3, pairs) writes both values for case 3; Act1 with 3 reads that case again
        // and must refill the entries with 42 and 1250.
        f.HandleActivity(UIEvent.Act2, Tuple.Create(3, new[] { Tuple.Create("DpfAshLoad", "42"), Tuple.Create("DpfSootMass", "1250") }));
        Until(f, () => All<Label>(f).Any(l => l.Text == "Write Success"));
        f.HandleActivity(UIEvent.Act1, 3);
        Until(f, () => All<Entry>(f).Select(e => e.Text).SequenceEqual(new[] { "42", "1250" }));
    }

    [Fact]
    public void BadC3iCodesAndDpfValuesShowAWriteErrorAndLeaveTheScreenUsable()
    {
        var c3i = Start(new UIC3i(new ViewC3i()), "Injector codes (C3i)");
        Until(c3i, () => All<Label>(c3i).Any(l => l.Text == "Success"));
        // ABCI23 fails on the character I, and AB, too short for a code, fails with an index
        // error; after each failure the screen must stay unlocked.
        foreach (var (code, err) in new[] { ("ABCI23", "Write Err:Invalid Char: I"), ("AB", "Write Err:Index was outside the bounds of the array.") })
        {
            All<Entry>(c3i).ElementAt(1).Text = code;
            Click(c3i.Content.Widget, "btnWrite_Clicked");
            Until(c3i, () => All<Label>(c3i).Any(l => l.Text == err));
            Assert.False(c3i.IsLocked);
        }

        var dpf = Start(new UIDPF(new ViewDPF()), "Particulate filter (DPF)");
        Until(dpf, () => All<Label>(dpf).Any(l => l.Text == "Read Success"));
        dpf.HandleActivity(UIEvent.Act2, Tuple.Create(3, new[] { Tuple.Create("DpfAshLoad", "abc") }));
        Until(dpf, () => All<Label>(dpf).Any(l => l.Text?.StartsWith("Write Err: ") == true));
        Assert.False(dpf.IsLocked);
    }

    [Fact]
    public void C3iOneInjectorWritesKeepTheOthersAndType2RefusesACharOutsideItsAlphabet()
    {
        var sf = dr.ActiveECU.GetECU().GetSplFunc("Injector codes (C3i)");
        // Type3 with two injectors and three-character codes: Act2 with index 1 writes only the
        // first code and index 2 only the second, the empty strings leaving the other unchanged,
        // and Act1 must read both back.
        string vp = "{'Image':'','InjCount':2,'CodeLen':'3','FrameLen':3,'SKDll':'SKDll1','DiagSession':'DiagSession:$03','Read':'ReadDID:$0200','Write':'WriteC3i'}";
        (sf.RoutineParam, sf.ViewParam) = ("Type3", vp);
        var f = Start(new UIC3i(new ViewC3i()), "Injector codes (C3i)");
        Until(f, () => All<Label>(f).Any(l => l.Text == "Success"));
        f.HandleActivity(UIEvent.Act2, Tuple.Create(1, new[] { "AAA", "" }));
        f.HandleActivity(UIEvent.Act2, Tuple.Create(2, new[] { "", "BBB" }));
        f.HandleActivity(UIEvent.Act1, null);
        Until(f, () => All<Entry>(f).Select(e => e.Text).SequenceEqual(new[] { "AAA", "BBB" }));

        (sf.RoutineParam, sf.ViewParam) = ("Type2", vp.Replace("2,'CodeLen':'3','FrameLen':3", "1,'CodeLen':'7','FrameLen':5").Replace("WriteC3i", "WriteC3i:$0200"));
        // Type2 has one injector, seven-character codes, a frame length of 5 and a Write of
        // WriteC3i:$0200. '9' and '0' must each be refused with Invalid Char.
        f = Start(new UIC3i(new ViewC3i()), "Injector codes (C3i)");
        Until(f, () => All<Label>(f).Any(l => l.Text == "Success"));
        foreach (var (code, c) in new[] { ("9BCDEFG", '9'), ("ABCDEF0", '0') })
        {
            f.HandleActivity(UIEvent.Act2, Tuple.Create(1, new[] { code }));
            Until(f, () => All<Label>(f).Any(l => l.Text == "Write Err:Invalid Char: " + c));
        }
    }

    [Fact]
    public void SpcsRunsItsRoutineAndFillsBeforeDuringAndAfter()
    {
        var f = Start(new UISPCS(new ViewSPCS()), "Injector quantity (SPCS)");
        // "Precondtion" is spelled as the code sets it; this status means the preconditions passed
        // and the routine waits for Act1.
        Until(f, () => Stat(f) == "Precondtion OK, waiting for Start");
        f.HandleActivity(UIEvent.Act1, null);
        Until(f, () => All<Label>(f).Any(l => l.Text == "SPCS Completed Successfully..."));
        foreach (var col in new[] { "Before", "During", "After" })
        {
            // Each column is the stack whose first child is a label with the column's name; it
            // must hold five children, that label included.
            var rows = All<VerticalStackLayout>(f).Single(v => v.Children.FirstOrDefault() is Label l && l.Text == col).Children;
            Assert.Equal(5, rows.Count);
        }
    }

    [Fact]
    public void GenericRoutineChecksPreconditionsRunsAndShowsItsResults()
    {
        var f = Start(new UIGenRtn(new ViewGenRtn()), "Cooling cycle");
        Until(f, () => Stat(f) == "Precondtion OK, waiting for Start");
        f.HandleActivity(UIEvent.START, null);
        Until(f, () => Stat(f) == "Cooling cycle: Completed, Success");
        Assert.All(Values(All<UIResult>(f).Single(), "collectionViewEvacFillResult"), v => Assert.False(string.IsNullOrEmpty(v)));
    }

    [Fact]
    public void EvacFillRunsBothActuatorsForTheTimesGiven()
    {
        foreach (var evac in new[] { 3, 2 })    // opened again, it runs for the times then given
        {
            var view = new ViewEvacFill();
            var f = Start(new EvacFill(view), "Evacuate & fill");
            Until(f, () => Stat(f) == "Precondtion OK, waiting for Start");
            // Parameter.list is static, and after each Init it holds Evacuation time and then Pump
            // start.
            Assert.Equal(new[] { "Evacuation time", "Pump start" }, Parameter.list.Select(p => p.Name));
            Parameter.list[0].Status = evac.ToString();
            Parameter.list[1].Status = "1";
            var t0 = DateTime.Now;
            Click(view, "btnStart_Clicked");
            Until(f, () => Stat(f) == "Evacuate & fill: Completed, 1" && All<UIResult>(f).Any());
            // The run must last at least the evacuation time in seconds and end within 8 s.
            Assert.InRange((DateTime.Now - t0).TotalSeconds, evac, 8);
            // Byte 6 of the last request starting 31 01 F0 04 holds the time in its high nibble
            // and 1 in its low nibble: 3 s gives 0x31, and 2 s gives 0x21.
            Assert.Equal(0x01 + evac * 0x10, LastSent(0x31, 0x01, 0xF0, 0x04)[6]);
            Assert.All(Values(All<UIResult>(f).Single(), "collectionViewEvacFillResult"), v => Assert.False(string.IsNullOrEmpty(v)));
        }
    }

    /// <summary>Repair Bleeding's IView class with what it shows kept.</summary>
    class Bleed : IViewRepairBleeding
    {
        /// <summary>
        /// Each row is kept as "status, result" by wheel index, and Fails counts rows set with
        /// status failed. Both change under the Rows lock, because the worker writes them.
        /// </summary>
        public readonly Dictionary<int, string> Rows = new();
        public readonly Dictionary<string, string> Res = new();
        /// <summary>
        /// States counts UpdateState calls, which shows whether a failed wheel makes the worker
        /// spin.
        /// </summary>
        public int States, Fails;
        public string Stat => StatMsg;
        /// <summary>
        /// With no view content there is no platform thread or dispatcher, so tests of Bleed poll
        /// with SpinWait instead of Until.
        /// </summary>
        public override MileRa.UIFlow.View Content => null;
        public override event UIEventHandler UIEvent;
        public override void SetDataValue(int idx, string status, string result) { lock (Rows) { Rows[idx] = status + ", " + result; Fails += status == "failed" ? 1 : 0; } }
        public override void UpdateResVal(string mne, string v) { lock (Res) Res[mne] = v; }
        protected override void UpdateState(int st) { States++; }
        public override void UpdatePreCond(string mne, float v, Edituple<float, float, bool> e) { }
        public override void UpdateIdent(string mne, string v) { }
        public override void UpdateDynVal(string mne, string v) { }
        public override void UpdateTime(List<Tuple<string, string, string>> p) { }
        public override void InitIdent(List<Tuple<string, string>> p) { }
        public override void InitDynResult(List<Tuple<string, string, string>> p) { }
        public override void InitPreCond(List<Tuple<string, string, string, string, string>> p) { }
        public override void InitDynList(List<Tuple<string, string, string>> p) { }
        public override void InitParameter(List<Tuple<string, string, string, string>> p) { }
        public override void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList) { }
    }

    [Fact]
    public void RepairBleedingRunsEachWheelAndShowsTheResult()
    {
        var f = Start(new Bleed(), "Repair bleeding");
        Assert.True(SpinWait.SpinUntil(() => f.Stat == "Pre-Conditions Passed", 10000));
        var wheels = new[] { "ACTBLEEDFL", "ACTBLEEDFR", "ACTBLEEDRL", "ACTBLEEDRR" };
        for (int i = 0; i < wheels.Length; i++)
        {
            // Each wheel starts with "mnemonic,row index", and its row must read "Completed, 1"
            // before the next wheel starts.
            f.HandleActivity(UIEvent.REPAIRBLEED_EXECUTE, wheels[i] + "," + i);
            Assert.True(SpinWait.SpinUntil(() => { lock (f.Rows) return f.Rows.GetValueOrDefault(i) == "Completed, 1"; }, 10000), wheels[i]);
        }
        Assert.True(SpinWait.SpinUntil(() => f.Stat == "Repair bleeding: Completed, 1" && f.Res.Count == 2, 10000), f.Stat);
        // After all four wheels, a write of 2E 01 30 00 AA must appear among the sent requests.
        Assert.True(SpinWait.SpinUntil(() => { lock (hw.Sent) return hw.Sent.Any(r => r.SequenceEqual(new byte[] { 0x2E, 0x01, 0x30, 0x00, 0xAA })); }, 5000), "end-of-line status not written");
    }

    [Fact]
    public void RepairBleedingAfterAFailedWheelWaitsForTheNextWithoutRetryingOrSpinning()
    {
        var sf = dr.ActiveECU.GetECU().GetSplFunc("Repair bleeding");
        // Without the $03 argument the diagnostic session request fails, so the first wheel fails
        // with E265.
        sf.ViewParam = sf.ViewParam.Replace("DiagSession:$03", "DiagSession");
        var f = Start(new Bleed(), "Repair bleeding");
        Assert.True(SpinWait.SpinUntil(() => f.Stat == "Pre-Conditions Passed", 10000));
        f.HandleActivity(UIEvent.REPAIRBLEED_EXECUTE, "ACTBLEEDFL,0");
        Assert.True(SpinWait.SpinUntil(() => { lock (f.Rows) return f.Fails > 0; }, 10000));
        int states = f.States;
        Thread.Sleep(1000);
        Assert.Equal("failed, E265: DiagSession Service", f.Rows[0]);
        Assert.Equal(1, f.Fails);
        // One second after the failure, a single failed row and between 1 and 30 state updates
        // show there was no retry and no busy loop.
        Assert.InRange(f.States - states, 1, 30);
        Stops(f);
    }

    [Fact]
    public void EolRunsItsStepsWithTheActuationAndDelayTimesAgainOnReload()
    {
        var view = new ViewEOL();
        var f = Start(new EOL(view), "End of line");
        // The second run comes after Reload and uses actuation time 50 instead of 100, which
        // checks that the new value reaches the request.
        for (int run = 0; run < 2; run++, f.Reload())
        {
            Until(f, () => Stat(f) == "Precondtion OK, waiting for Start");
            EolParameter.SelectedItem = EolParameter.list[0];
            EolParameter.list[0].ActuationTime = run == 0 ? "100" : "50";
            Click(view, "btnStart_Clicked");
            Until(f, () => Stat(f) == "End of line: Completed, 1" && All<UIResult>(f).Any());
            // Byte 4 of the last request starting 31 01 F0 05 holds the actuation time: 100 on the
            // first run, 50 on the second.
            Assert.Equal(run == 0 ? 100 : 50, LastSent(0x31, 0x01, 0xF0, 0x05)[4]);
            Assert.Equal(new[] { "Completed", "pump Turned ON", "Inlet Valves Turned ON", "Completed" }, EolParameter.list.Select(p => p.Result));
            Assert.All(Values(All<UIResult>(f).Single(), "collectionViewEvacFillResult"), v => Assert.False(string.IsNullOrEmpty(v)));
        }
        // Next, then "+"/"−" on an empty or non-number time reset it to 1; a number steps by one
        Until(f, () => Stat(f) == "Precondtion OK, waiting for Start");
        Click(view, "btnNext_Clicked");
        var (p, q) = (EolParameter.list[0], EolParameter.list[1]);
        (p.ActuationTime, p.DelayTime, q.ActuationTime) = ("", "abc", "100");
        var param = All<EolParameter>(f).Single();
        // Empty and "abc" are not numbers, so increment and delay-decrement each set 1, while 100
        // increments to 101.
        Click(param, "OnIncrementTimeClicked", new Button { BindingContext = p });
        Click(param, "OnDelayDecrementTimeClicked", new Button { BindingContext = p });
        Click(param, "OnIncrementTimeClicked", new Button { BindingContext = q });
        Assert.Equal(("1", "1", "101"), (p.ActuationTime, p.DelayTime, q.ActuationTime));
    }

    [Fact]
    public void OnlyALowCoolantLevelAbortsTheCoolantRoutine()
    {
        var view = new ViewGenRtn();
        var active = typeof(ViewGenRtn).GetField("isCoolantRoutineActive", BindingFlags.NonPublic | BindingFlags.Instance);
        // The private flag marks the coolant routine as running; a low AuxBattVolt, which is not a
        // coolant level, must leave it set.
        active.SetValue(view, true);
        view.UpdateDynVal("AuxBattVolt", "Low");
        Assert.True((bool)active.GetValue(view));
    }

    [Fact]
    public void ReloadBeforeAnySpecialFunctionIsChosenDoesNothing()
    {
        // Passes if Reload on a container with no function chosen does not throw.
        new MAUIContainer(new ContentPage(), null).SplFn.Reload();
    }

    [Fact]
    public void APreconditionOutOfRangeStopsTheRoutineWithItsMessage()
    {
        foreach (var (name, act) in new[] { ("Cooling cycle", "ActCool"), ("Evacuate & fill", "ActEvac"), ("End of line", "ActEolPrime") })
        {
            var sf = dr.ActiveECU.GetECU().GetSplFunc(name);
            // The precondition AuxBattVolt 0 to 25 becomes VehSpeed 0 to 10, which the test
            // expects to fail.
            sf.ViewParam = sf.ViewParam.Replace("AuxBattVolt,0,25", "VehSpeed,0,10");
            var f = Start<IUIView>(name == "Cooling cycle" ? new UIGenRtn(new ViewGenRtn()) : name == "End of line" ? new EOL(new ViewEOL()) : new EvacFill(new ViewEvacFill()), name);
            f.HandleActivity(UIEvent.START, null);
            Until(f, () => Stat(f) == "Precondtion not passed");
            // A second later the status is unchanged and the actuator is still Not Tested, so
            // nothing ran after the failed check.
            Thread.Sleep(1000);
            Assert.Equal("Precondtion not passed", Stat(f));
            Assert.Equal("Not Tested", dr.ActiveECU.GetECU().GetActuator(act).Status);
            Stops(f);
        }
    }

    [Fact]
    public void StopRightAfterInitEndsTheWorkerBeforeItRuns()
    {
        var fns = new (string, Func<IUIView>)[] { ("Injector quantity (SPCS)", () => new UISPCS(new ViewSPCS())),
            ("Evacuate & fill", () => new EvacFill(new ViewEvacFill())), ("End of line", () => new EOL(new ViewEOL())), ("Repair bleeding", () => new Bleed()) };
        for (int k = 0; k < 10; k++)    // the worker thread may or may not have started when the stop comes
            foreach (var (name, make) in fns)
            {
                var f = make();
                // Init and STOP run right after each other on a fresh thread; Join within 5 s
                // shows neither blocks, and Stop afterwards must also return.
                var t = new Thread(() => { f.Init(dr, name); f.HandleActivity(UIEvent.STOP, null); }) { IsBackground = true };
                t.Start();
                Assert.True(t.Join(5000), name + " blocks");
                f.Stop();
            }
    }

    [Fact]
    public void ARefusedSeedKeyOrPumpShowsTheFailureAndStopReturns()
    {
        // Any request whose first byte is 0x27 gets a negative answer with 0x35; the function
        // returns null for every other request.
        Func<byte[], galvovik.ECUResponse> noKey = r => r[0] == 0x27 ? DynValActuatorTests.TestHw.Negative(0x27, 0x35) : null;
        hw.Refuse = noKey;
        foreach (var name in new[] { "Cooling cycle", "End of line" })
        {
            var f = Start<IUIView>(name == "End of line" ? new EOL(new ViewEOL()) : new UIGenRtn(new ViewGenRtn()), name);
            f.HandleActivity(UIEvent.START, null);
            Until(f, () => Stat(f)?.StartsWith("Seed request refused") == true);
            Stops(f);
        }
        var b = Start(new Bleed(), "Repair bleeding");
        Assert.True(SpinWait.SpinUntil(() => b.Stat == "Pre-Conditions Passed", 10000));
        b.HandleActivity(UIEvent.REPAIRBLEED_EXECUTE, "ACTBLEEDFL,0");
        // For Repair bleeding the refusal only has to show up as a row for wheel 0.
        Assert.True(SpinWait.SpinUntil(() => { lock (b.Rows) return b.Rows.ContainsKey(0); }, 10000));
        Stops(b);

        // Evacuate & fill refused only at its final end-of-line write; End of line refused its pump
        hw.Refuse = null;
        var view = new ViewEvacFill();
        var e = Start(new EvacFill(view), "Evacuate & fill");
        Until(e, () => Stat(e) == "Precondtion OK, waiting for Start");
        (Parameter.list[0].Status, Parameter.list[1].Status) = ("2", "1");
        Click(view, "btnStart_Clicked");
        Until(e, () => Stat(e) == "Test Running...");
        // Refusal starts only once the run is under way, so only the final end-of-line write meets
        // it.
        hw.Refuse = noKey;
        Until(e, () => Stat(e)?.StartsWith("Exception:  Test Completed, EOL_WRITE FAILED: Seed request refused") == true);

        // Only requests starting 2F F0 20 03 are refused, with 0x22, so End of line fails when it
        // turns the pump on.
        hw.Refuse = r => r.Take(4).SequenceEqual(new byte[] { 0x2F, 0xF0, 0x20, 0x03 }) ? DynValActuatorTests.TestHw.Negative(0x2F, 0x22) : null;
        var eolView = new ViewEOL();
        var eol = Start(new EOL(eolView), "End of line");
        Until(eol, () => Stat(eol) == "Precondtion OK, waiting for Start");
        EolParameter.SelectedItem = EolParameter.list[0];
        Click(eolView, "btnStart_Clicked");
        Until(eol, () => Stat(eol) == "End of line Run failed: pump not turned ON");
        Stops(eol);
    }

    [Fact]
    public void StopDuringARunEndsIt()
    {
        var f = Start(new UIGenRtn(new ViewGenRtn()), "Cooling cycle");
        f.HandleActivity(UIEvent.START, null);
        var act = dr.ActiveECU.GetECU().GetActuator("ActCool");
        // A status starting with Remaining shows the actuator is running when STOP arrives.
        Until(f, () => act.Status.StartsWith("Remaining"));
        var t0 = DateTime.Now;
        f.HandleActivity(UIEvent.STOP, null);
        // STOP must end the run within 3 s, and the status must report Stopped.
        Assert.True((DateTime.Now - t0).TotalSeconds < 3);
        Assert.StartsWith("Cooling cycle: Stopped", Stat(f));
    }
}
