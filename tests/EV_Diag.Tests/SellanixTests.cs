using System.Net;
using System.Net.Sockets;
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;
using MileRa.WLOBD;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// The SELLANIX plug-in, opened by the name in HW.cfg as the program does, over Wi-Fi to the
/// adapter stand-in (stubs/Servers Adapter) on 127.0.0.1.
/// </summary>
[Collection("Session")]
public class SellanixTests
{
    static CommSession Connect(string ecu)
    {
        string root = TestData.Init();
        var dr = new Diagroot();
        dr.ParseJson(AppData.GetDiagRootFile(), null);
        dr.ActiveOEM = "Demo Motors";
        dr.SelectVehicle("Demo EV", "2024");
        dr.SelectECU(ecu);
        dr.ActiveECU.GetECU();
        File.WriteAllText(root + "HW.cfg", "SELLANIX\n");
        galvovik.IHwLayer hw;
        try
        {
            hw = HWSel.OpenHw(AppData.GetHWName());
        }
        finally
        {
            File.Delete(root + "HW.cfg");
        }
        var s = new CommSession(dr.ActiveECU);
        s.Start(hw);
        return s;
    }

    static void Close(CommSession s)
    {
        s.Stop();
        s.Hw.Stop();
        Assert.True(SpinWait.SpinUntil(() => !s.Hw.App2HW, 5000));
    }

    [Theory]
    [InlineData("VCU", "ECU Serial Number", "123456", 3, 4)]
    [InlineData("BMS", "Hardware Number", "100001", 2, 3)]
    public void IdentAndDtcsReadThroughTheAdapterGiveTheDemoValues(string ecu, string code, string value, int first, int step)
    {
        using var adapter = new Servers.Adapter(0);
        adapter.Start();
        using var addr = new SettingScope("WLAddr", "127.0.0.1");
        using var port = new SettingScope("WLPort", adapter.Port.ToString());
        var s = Connect(ecu);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => s.Hw.HW2ECU, 20000), "no connection to " + ecu);
            var v = s.ECU.GetECU();
            Assert.Equal(value, s.ReadSingle(v.Identification.Single(i => i.CodeName == code)));
            var p = s.ExecService(Service.Get(v, v.DTCConfig.ReadServices, "")).Payload;
            Assert.Equal(new[] { "P0A80", "P0562" }, Enumerable.Range(0, 2).Select(i => RtnDTCRead.GetPCode(p[first + step * i], p[first + 1 + step * i])));
        }
        finally
        {
            Close(s);
        }
    }

    [Fact]
    public void WithNoAdapterReachableTheSessionWaitsUntilStopped()
    {
        using var addr = new SettingScope("WLAddr", "no-adapter.invalid");
        var s = Connect("VCU");
        var log = new List<string>();
        Action<string> h = m => { lock (log) log.Add(m); };
        s.Hw.OnLog += h;
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (log) return log.Contains("No device found"); }, 10000));
            Assert.False(s.Hw.App2HW);
            Close(s);
            Thread.Sleep(300);
            lock (log) log.Clear();
            Thread.Sleep(500);
            Assert.Empty(log);
        }
        finally
        {
            s.Hw.OnLog -= h;
        }
    }

    [Fact]
    public void AFrameSplitAcrossTwoReadsIsOneFrameAndOneWithAWrongChecksumIsDropped()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var c = new TCPComm("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port.ToString());
        c.Start(false);
        try
        {
            using var adapter = l.AcceptTcpClient();
            var st = adapter.GetStream();
            byte[] Data(byte b) => Servers.Adapter.Frame(Cmd.CMD_CAN_DATA, b, new byte[] { 0, 0, 0, 0, 0xE8, 7, 0, 0, 8, 2, 0x50, b, 0, 0, 0, 0, 0 });
            byte[] bad = Data(1), good = Data(2);
            bad[^2]++;
            st.Write(bad.Concat(good.Take(9)).ToArray());
            Thread.Sleep(200);
            st.Write(good.Skip(9).ToArray());
            Assert.True(c.RxWait.WaitOne(5000));
            Assert.Equal(new byte[] { 2, 0x50, 2, 0, 0, 0, 0, 0 }, ((CmdResRxCAN)c.RxQ.Single()).Frame.Payload);
        }
        finally
        {
            c.Stop();
            l.Stop();
        }
    }
}
