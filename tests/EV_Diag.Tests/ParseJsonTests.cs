/*
 * Checks how the JSON data model fills itself, which error codes bad values or bad JSON raise, and
 * the bytes and position lists that services and byte configs derive from strings.
 */
using DorvoRia;
using Xunit;

namespace EV_Diag.Tests;

public class ParseJsonTests
{
    [Fact]
    public void FillsNestedEntriesAndSkipsTheTrailingPlaceholder()
    {
        var root = new cDiagroot();
        // The empty object that ends VehicleList adds no vehicle, so Single finds only M1.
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

        // the same bad JSON in a file that an entry names
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "bad.json"), "{ \"BytePos\": \"3\" ]");
        // The value "@bad.json" names a file beside x.json, and its broken JSON surfaces as E2
        // under ReqByteConfig/JsonToken, while a wrong value type gives E3.
        e = Assert.Throws<InvalidDataEntryException>(() => new cService().ParseJson(Path.Combine(dir, "x.json"), "{ \"ReqByteConfig\": \"@bad.json\" }"));
        Directory.Delete(dir, true);
        Assert.StartsWith("E2: Invalid entry in: ReqByteConfig/JsonToken", e.Message);
    }

    [Fact]
    public void FramesAndIntegersGiveTheirBytes()
    {
        var s = new cService();
        // Tokens split on whitespace, and an odd-length token gets a leading zero: "5" gives 05,
        // "ABC" gives 0A BC, and "ABCD" gives AB CD.
        Assert.Equal(new byte[] { 0x05, 0x0A, 0xBC, 0xAB, 0xCD }, s.ParseFrame("5 ABC\r ABCD\t"));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, s.ParseInt("$0102030405", 40, false));
        // With 48 bits and true, the six bytes come back reversed; with 40 bits and false, they
        // stay in the order written.
        Assert.Equal(new byte[] { 6, 5, 4, 3, 2, 1 }, s.ParseInt("$010203040506", 48, true));
    }

    [Fact]
    public void ByteConfigParsesPositionLists()
    {
        // The first item of each list becomes the single value and the rest become the array:
        // BytePos 3,5,4 gives 3 and {5,4}, and BytePosMax is the largest, 5.
        var bc = new cByteConfig { BytePos = "3,5,4", BitLen = "8,16,8" };
        Assert.Equal(3, bc.iBytePos);
        Assert.Equal(new[] { 5, 4 }, bc.aBytePos);
        Assert.Equal(5, bc.BytePosMax);
        Assert.Equal(new[] { 16, 8 }, bc.aBitLen);
    }
}
