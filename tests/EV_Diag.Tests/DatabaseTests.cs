/*
 * Checks the diagnostic database that TestData.Init sets up. It covers the OEM, model, image and
 * ECU lists DiagData gives, the variant each ECU loads, how a malformed ecu.json is rejected, and
 * how a short parameter is laid into a request frame. xUnit builds a new instance per test, so the
 * constructor runs TestData.Init before every test. The test that edits data writes a new BadVCU
 * folder beside VCU instead of changing VCU.
 */
using DorvoRia;
using MileRa.DataModel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EV_Diag.Tests;

public class DatabaseTests
{
    public DatabaseTests()
    {
        TestData.Init();
    }

    [Fact]
    public void InitGivesOemsModelsImagesAndEcus()
    {
        DiagData.Init();
        var dr = DiagData.DR;
        Assert.Equal(new[] { "Demo Motors" }, dr.GetOEMList());
        // ActiveOEM is set before the model, image and ECU calls below.
        dr.ActiveOEM = "Demo Motors";
        Assert.Equal(new[] { "Demo EV", "Demo Van" }, dr.GetVehList().OrderBy(m => m));
        Assert.Equal(new[] { "Demo EV" }, dr.GetModel("Demo EV"));
        Assert.True(File.Exists(dr.GetImage("Demo EV")[0]));
        Assert.Equal("VCU, BMS", dr.GetEcuList("Demo EV")[0]);
        Assert.True(File.Exists(dr.GetEcuImage("BMS")[0]));
    }

    [Theory]
    [InlineData("VCU", typeof(galvovik.FFType3))]
    [InlineData("BMS", typeof(galvovik.FFTypeKL4))]
    public void SelectingAnEcuLoadsItsVariant(string name, Type ff)
    {
        var dr = TestData.OpenDemoEV();
        dr.SelectECU(name);
        var v = dr.ActiveECU.GetECU();
        Assert.IsType(ff, dr.ActiveECU.FF);
        Assert.True(dr.ActiveECU.Comm.HandShakeNeeded);
        Assert.NotNull(v.GetRecDynVals());
        Assert.NotEmpty(v.GetRepDynVals());
        // Every mnemonic of every data group must resolve to a dynamic value or an actuator, so a
        // group naming an entry found in neither list fails here.
        Assert.All(v.Data.Values.SelectMany(l => l), m => Assert.True(v.GetDynValPar(m) != null || v.GetActuator(m) != null));
        Assert.All(v.ActList.Values, a => Assert.NotNull(a.GetRoutineParam()));
        Assert.All(v.AdjList.Values, a => Assert.NotNull(a.GetRoutineParam()));
    }

    [Fact]
    public void AnEntryMissingARequiredKeyFails()
    {
        string root = TestData.Init();
        // The VCU's file is copied with BitMask removed from the first DynVal of the first variant
        // and written as BadVCU, so VCU itself stays unchanged.
        var jo = JObject.Parse(File.ReadAllText(root + "ECUList/VCU/ecu.json"));
        ((JObject)jo["VariantList"][0]["DynValList"][0]).Remove("BitMask");
        Directory.CreateDirectory(root + "ECUList/BadVCU");
        File.WriteAllText(root + "ECUList/BadVCU/ecu.json", jo.ToString());

        var ecu = new Vehicle().GetECU("BadVCU");
        // Loading the variant must throw, and the message is expected to name VIN.
        var ex = Assert.Throws<InvalidDataEntryException>(() => ecu.GetECU());
        Assert.Contains("VIN", ex.Message);
        // a second call fails the same way, not with a half-built variant
        Assert.Throws<InvalidDataEntryException>(() => ecu.GetECU());
        // Comm stays null after both failures, so nothing of the rejected variant is kept on the
        // ECU.
        Assert.Null(ecu.Comm);
    }

    [Fact]
    public void AByteListShorterThanItsSlotFillsItsFirstBytes()
    {
        var v = new Vehicle().GetECU("VCU").GetECU();
        // ClearDTC with "00 08" must give 14 00 08 FF: the two given bytes fill the first places
        // after 0x14, and the last byte of the slot keeps FF.
        Assert.Equal(new byte[] { 0x14, 0x00, 0x08, 0xFF }, Service.Get(v, "ClearDTC", "00 08").Req);
    }
}
