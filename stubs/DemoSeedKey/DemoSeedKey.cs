// Stand-in for the OEM's seed-key library (outside code, not to be had here), loaded by
// SeedKeyLoader the way the program loads its plug-ins.
namespace DemoSeedKey;

/// <summary>
/// The key of the Demo ECU (MileRa.Sim.DemoSim): the seed, big-endian, XOR 0x5AA5A55A, in as
/// many bytes as the seed. SeedKeyLoader finds the public GetKey(byte[]) of the type "Factory".
/// </summary>
public class Factory
{
    public const uint KeyMask = 0x5AA5A55A;

    public byte[] GetKey(byte[] seed)
    {
        if (seed == null || seed.Length == 0 || seed.Length > 4)
            throw new ArgumentException("seed of 1 to 4 bytes expected");
        uint s = 0;
        foreach (byte b in seed)
            s = (s << 8) | b;
        uint mask = seed.Length == 4 ? KeyMask : KeyMask & (uint)((1UL << (8 * seed.Length)) - 1);
        uint k = s ^ mask;
        var key = new byte[seed.Length];
        for (int i = key.Length - 1; i >= 0; i--, k >>= 8)
            key[i] = (byte)k;
        return key;
    }
}
