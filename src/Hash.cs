using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Digest of a file or of bytes, as the updater lists it.
/// </summary>
public static class Hash
{
    public static string GetHash(string path)
    {
        return GetHash(File.ReadAllBytes(path));
    }

    public static string GetHash(byte[] data)
    {
        return Convert.ToHexString(SHA256.HashData(data));
    }
}
