/*
 * Frame splitter contract: parses bytes singly or in bulk, with Flush.
 */
using System.Collections.Generic;

public delegate List<byte> FrameSplitterHandler(byte b);

public interface IFrameSplitter
{
    void Flush();
    List<byte[]> Parse(IEnumerable<byte> b);
    List<byte> Parse(byte b);
}
