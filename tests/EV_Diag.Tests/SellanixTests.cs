/*
 * Drives the SELLANIX plug-in over TCP against a local adapter server. Connect builds a Demo EV
 * session for one ECU and opens the hardware by the name written to HW.cfg; Close stops the
 * session and the hardware and waits for the link to drop. WLAddr and WLPort are set through
 * SettingScope for each test. The tests read identification and DTCs, put a proxy in the path that
 * refuses chosen commands, build commands and multi-frame CAN answers directly, check the search
 * with no adapter, and drive TCPComm against a bare listener to test framing and reconnects.
 */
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
        // HW.cfg names the plug-in that GetHWName returns; it is deleted in finally, so no later
        // test opens SELLANIX by accident.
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
        // Waits up to 5 s after Stop for App2HW to go false, so the next test starts with the link
        // down.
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
            // first and step locate the DTC records in the payload: for VCU the two codes come
            // from bytes 3,4 and then 7,8; for BMS from 2,3 and then 5,6.
            Assert.Equal(new[] { "P0A80", "P0562" }, Enumerable.Range(0, 2).Select(i => RtnDTCRead.GetPCode(p[first + step * i], p[first + 1 + step * i])));
        }
        finally
        {
            Close(s);
        }
    }

    [Fact]
    public void ARefusedRequestIsAskedAgainOnceTheCanSetUpIsRenewed()
    {
        using var adapter = new Servers.Adapter(0);
        adapter.Start();
        int naks = 0;
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // A proxy sits between the plug-in and the adapter. Adapter output is copied back
        // unchanged. A CAN write-block command whose byte 15 is 0x19 is not forwarded; it is
        // answered with a one-byte payload of 1, as long as naks stays non-negative after its
        // decrement.
        new Thread(() =>
        {
            try
            {
                using var c = l.AcceptTcpClient();
                using var a = new TcpClient("127.0.0.1", adapter.Port);
                var cs = c.GetStream();
                var st = a.GetStream();
                new Thread(() => { try { st.CopyTo(cs); } catch (Exception) { } }) { IsBackground = true }.Start();
                var b = new byte[4096];
                int n;
                // naks starts at 0, so during connect the decrement goes negative and every
                // command is forwarded; each refusal uses up one count.
                while ((n = cs.Read(b, 0, b.Length)) > 0)
                    if (b[1] == Cmd.CMD_CAN_WR_BLK && b[15] == 0x19 && Interlocked.Decrement(ref naks) >= 0)
                        cs.Write(Servers.Adapter.Frame(b[1], b[2], new byte[] { 1 }));
                    else
                        st.Write(b, 0, n);
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        using var addr = new SettingScope("WLAddr", "127.0.0.1");
        using var port = new SettingScope("WLPort", ((IPEndPoint)l.LocalEndpoint).Port.ToString());
        var s = Connect("VCU");
        try
        {
            Assert.True(SpinWait.SpinUntil(() => s.Hw.HW2ECU && s.Hw.CfgDone, 20000), "no connection to VCU");
            var v = s.ECU.GetECU();
            byte[] rq = Service.Get(v, v.DTCConfig.ReadServices, "").Req;
            // With one refusal, the plug-in renews its CAN set-up and asks again, and the second
            // try reaches the adapter and gets a positive answer.
            naks = 1;
            Assert.True(s.Hw.GetECUResponse(new galvovik.ECURequest(s.ECU.FF, rq)).IsPositive);
            // With 100 refusals, every try is refused and the result reads HW No Resp.
            naks = 100;
            Assert.Equal("HW No Resp", s.Hw.GetECUResponse(new galvovik.ECURequest(s.ECU.FF, rq)).Result);
        }
        finally
        {
            Close(s);
            l.Stop();
        }
    }

    [Fact]
    public void CommandsAndLongCanAnswersAreBuiltAndPortSettingsKeptWhole()
    {
        Assert.Equal(new byte[] { 1, 0, 0xB0, 0x28, 0, 0, 0, 0, 0, 0, 0, 0 }, new Cmd("klinit").Payload);
        Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 1, 0, 0x81 }, new Cmd("klsend,1,2,3,81").Payload);
        byte[] Data(params byte[] d) => Servers.Adapter.Frame(Cmd.CMD_CAN_DATA, 1, new byte[] { 0, 0, 0, 0, 0xE8, 7, 0, 0, 8 }.Concat(d));
        // The first frame declares 20 bytes and carries 6 (0x59, 2, 1..4). The first consecutive
        // frame adds 7 for 13 (Pending), and the second adds 7 more for 20 (Complete). The payload
        // keeps the 0x10, 20 header in front.
        var f = new Cmd.CMDTxCANFrame(Data(0x10, 20, 0x59, 2, 1, 2, 3, 4), 0);
        Assert.Equal(Cmd.CMDTxCANFrame.AddFrameRes.Pending, f.AddFrame(Data(0x21, 5, 6, 7, 8, 9, 10, 11)));
        Assert.Equal(Cmd.CMDTxCANFrame.AddFrameRes.Complete, f.AddFrame(Data(0x22, 12, 13, 14, 15, 16, 17, 18)));
        Assert.Equal(new byte[] { 0x10, 20, 0x59, 2 }.Concat(Enumerable.Range(1, 18).Select(i => (byte)i)), f.Payload);
        // A serialize and deserialize round trip keeps two stop bits and DTR on, while the
        // tab-separated form comes back with one stop bit.
        var cs = COMSettings.Deserialize(new COMSettings("9600,8,N,2,400,100,1").Serialize());
        Assert.Equal((System.IO.Ports.StopBits.Two, true), (cs.Stopbits, cs.SetDTR));
        Assert.Equal(System.IO.Ports.StopBits.One, COMSettings.Deserialize("9600\tNone\t100\t8\t400").Stopbits);
        Assert.Null(new SellaNix().PollAsyncRecv());
    }

    [Fact]
    public void WithNoAdapterReachableTheSessionWaitsUntilStopped()
    {
        // A host under the reserved .invalid domain never resolves, so the plug-in keeps searching
        // for the adapter.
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
            // The 300 ms pause lets any log line already under way arrive; 500 ms more without a
            // new line shows the search ended with Close.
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
            // Raising the second-to-last byte spoils the first frame's checksum; the good frame is
            // split after 9 bytes across two writes 200 ms apart.
            bad[^2]++;
            st.Write(bad.Concat(good.Take(9)).ToArray());
            Thread.Sleep(200);
            st.Write(good.Skip(9).ToArray());
            Assert.True(c.RxWait.WaitOne(5000));
            // Only the good frame reaches RxQ: the bad one is dropped, and the two halves join
            // into one frame.
            Assert.Equal(new byte[] { 2, 0x50, 2, 0, 0, 0, 0, 0 }, ((CmdResRxCAN)c.RxQ.Single()).Frame.Payload);
        }
        finally
        {
            c.Stop();
            l.Stop();
        }
    }

    [Fact]
    public void ARestartedLinkConnectsOnceAndConnectsAgainWhenTheAdapterCloses()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        // Freeing the port means the first connect attempts find no listener; the link is then
        // started, stopped and started again before anything listens.
        l.Stop();
        var c = new TCPComm("127.0.0.1", p.ToString());
        c.Start(false);
        Thread.Sleep(50);
        c.Stop();
        c.Start(false);
        l = new TcpListener(IPAddress.Loopback, p);
        l.Start();
        try
        {
            var a = l.AcceptTcpClient();
            // No second connection within 1 s shows the restart left a single connect loop;
            // closing the accepted client must bring a new connection within 5 s.
            Assert.False(SpinWait.SpinUntil(() => l.Pending(), 1000));
            a.Close();
            Assert.True(SpinWait.SpinUntil(() => l.Pending(), 5000));
        }
        finally
        {
            c.Stop();
            l.Stop();
        }
    }
}
