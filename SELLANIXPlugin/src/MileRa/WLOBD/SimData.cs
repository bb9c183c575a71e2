/*
 * Plain holder pairing a parameter string with a raw byte array.
 */
namespace MileRa.WLOBD;

public class SimData
{
    public string Params;
    public byte[] Bytes;

    public SimData()
    {

    }
}
