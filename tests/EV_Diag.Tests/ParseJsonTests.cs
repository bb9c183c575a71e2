using DorvoRia;
using Xunit;

namespace EV_Diag.Tests;

public class ParseJsonTests
{
    [Fact]
    public void FillsNestedEntriesAndSkipsTheTrailingPlaceholder()
    {
        var root = new cDiagroot();
        Assert.True(root.ParseJson("x.json",
            "{ \"OEMList\": [ { \"DisplayText\": \"Demo\", \"VehicleList\": [ { \"ModelName\": \"M1\", \"ECUList\": [\"BMS\"] }, {} ] } ] }"));
        var v = Assert.Single(root.OEMList[0].VehicleList);
        Assert.Equal("M1", v.ModelName);
        Assert.Equal(new[] { "BMS" }, v.ECUList);
    }

    [Fact]
    public void BadValuesAndBadJsonRaiseInvalidDataEntry()
    {
        var e = Assert.Throws<InvalidDataEntryException>(() => new cService().ParseJson("x.json", "{ \"RxTout\": \"fast\" }"));
        Assert.StartsWith("E3: Invalid entry in: RxTout", e.Message);
        Assert.Throws<InvalidDataEntryException>(() => new cService().ParseJson("x.json", "{ \"RxTout\": 5 ]"));
    }

    [Fact]
    public void ByteConfigParsesPositionLists()
    {
        var bc = new cByteConfig { BytePos = "3,5,4", BitLen = "8,16,8" };
        Assert.Equal(3, bc.iBytePos);
        Assert.Equal(new[] { 5, 4 }, bc.aBytePos);
        Assert.Equal(5, bc.BytePosMax);
        Assert.Equal(new[] { 16, 8 }, bc.aBitLen);
    }
}
