/*
 * Checks the frame formatters that IFrameFormatter.Get returns for a type name and two ids: how
 * each builds a request from a payload and how it sorts a reply into positive, negative, corrupt
 * or timeout.
 */
using galvovik;
using Xunit;

namespace EV_Diag.Tests;

public class FrameFormatterTests
{
    [Fact]
    public void Type1FramesWithLengthAndClassifiesReplies()
    {
        var ff = IFrameFormatter.Get("Type1", "$7E0", "$7E8");
        Assert.Equal(new byte[] { 2, 0x10, 0x03 }, ff.GetReq(new byte[] { 0x10, 0x03 }));
        // 0x50 is the requested service 0x10 plus 0x40 and is read as a positive reply; 0x7E for
        // 0x3E further down follows the same rule.
        var pos = ff.GetResponse(new byte[] { 2, 0x50, 0x03 });
        Assert.True(pos.IsPositive);
        var neg = ff.GetResponse(new byte[] { 3, 0x7F, 0x10, 0x33 });
        Assert.Equal(ECUResponse.ErrorType.NegativeResponse, neg.ErrType);
        Assert.Equal("NRC[33]: Security Access Denied", neg.Result);
        // The length byte claims 5 payload bytes but only one follows, so the reply is corrupt; a
        // null reply counts as a timeout.
        Assert.Equal(ECUResponse.ErrorType.CorruptResponse, ff.GetResponse(new byte[] { 5, 0x50 }).ErrType);
        Assert.Equal(ECUResponse.ErrorType.Timeout, ff.GetResponse(null).ErrType);
    }

    [Fact]
    public void Type3PadsShortRequestsToEightBytes()
    {
        var ff = IFrameFormatter.Get("Type3", "$7E0", "$7E8");
        Assert.Equal(new byte[] { 2, 0x3E, 0x00, 0, 0, 0, 0, 0 }, ff.GetReq(new byte[] { 0x3E, 0x00 }));
        Assert.True(ff.GetResponse(new byte[] { 2, 0x7E, 0x00 }).IsPositive);
    }

    [Fact]
    public void KLineReadsLengthFromHeader()
    {
        var ff = IFrameFormatter.Get("TypeKL4", "$10", "$F1");
        ff.GetReq(new byte[] { 0x1A, 0x90 });
        // Header 0x83 announces three payload bytes, 5A 90 01, and the trailing byte is not part
        // of the payload; a header with nothing after it counts as a timeout.
        var r = ff.GetResponse(new byte[] { 0x83, 0xF1, 0x10, 0x5A, 0x90, 0x01, 0x00 });
        Assert.True(r.IsPositive);
        Assert.Equal(new byte[] { 0x5A, 0x90, 0x01 }, r.Payload);
        Assert.Equal(ECUResponse.ErrorType.Timeout, ff.GetResponse(new byte[] { 0x83 }).ErrType);
    }

    [Fact]
    public void UnknownFormatterNameGivesNull()
    {
        Assert.Null(IFrameFormatter.Get("TypeX", "1", "2"));
    }
}
