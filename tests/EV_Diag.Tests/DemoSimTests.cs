/*
 * Runs the Demo ECUs of Demo EV end to end through CommSession. The Sessions fixture opens one
 * session per ECU, each on its own Demo hardware, once for the whole class and waits until each
 * one reports HW2ECU. The tests send identification, DTC, write, unknown-service and
 * security-access requests through those shared sessions. Because the sessions are shared, a test
 * that changes ECU state, such as the DTC erase or the idle speed write, leaves it changed for
 * later tests. The Session collection keeps these tests from running in parallel with other
 * classes in that collection.
 */
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// The Demo ECU through the Demo hardware, a CommSession and each ECU's own frame formatter.
/// </summary>
[Collection("Session")]
public class DemoSimTests : IClassFixture<DemoSimTests.Sessions>
{
    /// <summary>
    /// One connected session per ECU of "Demo EV", each on its own Demo hardware.
    /// </summary>
    public class Sessions : IDisposable
    {
        public readonly Dictionary<string, CommSession> S = new Dictionary<string, CommSession>();

        public Sessions()
        {
            TestData.Init();
            var dr = new Diagroot();
            dr.ParseJson(AppData.GetDiagRootFile(), null);
            // The OEM and vehicle (model year 2024) are set before each SelectECU in the loop
            // below.
            dr.ActiveOEM = "Demo Motors";
            dr.SelectVehicle("Demo EV", "2024");
            foreach (var name in new[] { "VCU", "BMS" })
            {
                dr.SelectECU(name);
                // GetECU loads the variant before a session is built on the ECU.
                dr.ActiveECU.GetECU();
                var s = new CommSession(dr.ActiveECU);
                s.Start(HWSel.OpenHw("Demo"));
                S.Add(name, s);
            }
            // Each session gets up to 10 s to report HW2ECU, and the failure message names the ECU
            // that did not connect.
            foreach (var s in S.Values)
                Assert.True(SpinWait.SpinUntil(() => s.Hw.HW2ECU, 10000), "no connection to " + s.ECU.ECUName);
        }

        public void Dispose()
        {
            foreach (var s in S.Values)
            {
                // Each session is stopped before its hardware.
                s.Stop();
                s.Hw.Stop();
            }
        }
    }

    private readonly Sessions f;

    public DemoSimTests(Sessions f)
    {
        this.f = f;
    }

    [Theory]
    [InlineData("VCU", "ECU Serial Number", "123456")]
    [InlineData("BMS", "Hardware Number", "100001")]
    public void IdentReadGivesTheDecodedValue(string ecu, string code, string value)
    {
        var s = f.S[ecu];
        var id = s.ECU.GetECU().Identification.Single(i => i.CodeName == code);
        Assert.Equal(value, s.ReadSingle(id));
    }

    [Fact]
    public void DtcReadListsCodesAndClearEmptiesTheList()
    {
        var s = f.S["VCU"];
        var v = s.ECU.GetECU();
        var read = Service.Get(v, v.DTCConfig.ReadServices, "");
        var p = s.ExecService(read).Payload;
        // Each DTC takes four bytes after a three-byte header, and GetPCode reads the first two of
        // them; an 11-byte payload gives (11 - 3) / 4 = 2 codes.
        var codes = Enumerable.Range(0, (p.Length - 3) / 4).Select(i => RtnDTCRead.GetPCode(p[3 + 4 * i], p[4 + 4 * i]));
        Assert.Equal(new[] { "P0A80", "P0562" }, codes);

        // The environment read for P0A80_00 must succeed and give 35 as its first result value.
        var env = new RtnDTCReadEnv("P0A80_00", false);
        Assert.True(env.ExecSync(s));
        Assert.Equal("35", env.Result[0].Item2);

        Assert.True(s.ExecService(Service.Get(v, v.DTCConfig.EraseServices, "")).IsPositive);
        // After the erase the same read returns only 59 02 FF, which the formula above turns into
        // zero codes.
        Assert.Equal(new byte[] { 0x59, 0x02, 0xFF }, s.ExecService(read).Payload);
    }

    /// <summary>The Demo hardware giving no reply at all (null) to the first Silent reads by identifier.</summary>
    class SilentHw : galvovik.HwSim
    {
        public int Silent;

        /// <summary>
        /// With Silent = 2, the first two 0x22 requests decrement it to 1 and 0 and get null; the
        /// third takes it to -1 and is answered. Other service IDs always pass through.
        /// </summary>
        public override galvovik.ECUResponse GetECUResponse(galvovik.ECURequest r) =>
            r.req[0] == 0x22 && Interlocked.Decrement(ref Silent) >= 0 ? null : base.GetECUResponse(r);
    }

    [Fact]
    public void ASessionStartedAgainConnectsAndARequestTwiceUnansweredIsSentAgain()
    {
        var ecu = f.S["VCU"].ECU;
        var hw = new SilentHw();
        var s = new CommSession(ecu);
        s.Start(hw);
        Assert.True(SpinWait.SpinUntil(() => hw.HW2ECU, 10000));
        s.Stop();
        // The pause lets the stopped session wind down. HW2ECU is then cleared so the wait below
        // sees a new connection, not the first one.
        Thread.Sleep(200);
        hw.HW2ECU = false;
        s.Start(hw);
        Assert.True(SpinWait.SpinUntil(() => hw.HW2ECU, 10000), "no connection after the second start");

        // Two reads by identifier go unanswered and the third is answered, yet the request must
        // come out positive, so it has to be sent again.
        hw.Silent = 2;
        var r = s.ExecService(Service.Get(ecu.GetECU(), "ReadDID", "$F18C"));
        s.Stop();
        Assert.True(r.IsPositive);
    }

    [Fact]
    public void AWrittenValueIsReadBack()
    {
        var s = f.S["VCU"];
        var v = s.ECU.GetECU();
        // 950 is written to DID 0110. IdleRpm is then read by its own service and parameter, and
        // Apply decodes the payload.
        Assert.True(s.ExecService(Service.Get(v, "WriteDID", "$0110,950")).IsPositive);
        var idle = v.GetDynValPar("IdleRpm");
        Assert.True(idle.Apply(s.ExecService(Service.Get(v, idle.Service, idle.ReqParam)).Payload));
        Assert.Equal("950", idle.Value);
    }

    [Fact]
    public void AnUnknownServiceIsRefusedWithItsNrcText()
    {
        var s = f.S["VCU"];
        // A hand-built service with request frame 23 00, not in the database, must come back
        // negative with NRC 0x11 and its text.
        var srv = new Service(new cService { ServiceName = "ReadMemory", RequestFrame = "23 00", ReqByteConfig = new cByteConfig(), ResByteConfig = new cByteConfig() }, false);
        var r = s.ExecService(srv);
        Assert.False(r.IsPositive);
        Assert.Equal("NRC[11]: Service Not Supported", r.Result);
    }

    [Fact]
    public void AWrongKeyIsRefusedAndTheRightOneAccepted()
    {
        var s = f.S["BMS"];
        var v = s.ECU.GetECU();
        uint Seed()
        {
            var r = new RtnGetVal { Param = new RoutineParam { FF = s.ECU.FF, Service = Service.Get(v, "SecAccess", "$01") } };
            Assert.True(r.ExecSync(s));
            return uint.Parse(r.Resp.Result);
        }
        galvovik.ECUResponse SendKey(uint k)
        {
            var key = Service.Get(v, "SecAccess", "$02");
            // The key follows the 27 02 request big-endian: 0x12345678 becomes 12 34 56 78.
            key.AppendReq(new[] { (byte)(k >> 24), (byte)(k >> 16), (byte)(k >> 8), (byte)k }, 0, 4);
            return s.ExecService(key);
        }

        // Each SendKey follows a fresh seed. The complement of seed XOR KeyMask is refused with
        // NRC 0x35, and seed XOR KeyMask itself is accepted.
        Assert.Equal("NRC[35]: Invalid Key", SendKey(~Seed() ^ MileRa.Sim.DemoSim.KeyMask).Result);
        Assert.True(SendKey(Seed() ^ MileRa.Sim.DemoSim.KeyMask).IsPositive);
    }
}
