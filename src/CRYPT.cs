/*
 * Reads the JSON files and downloads of the program. The database and the update index ship as
 * plain JSON, which passes through unchanged. The key of the encrypted form is not part of this
 * tree, so encrypted data is refused with NotSupportedException and never decoded.
 */
using System;
using System.IO;
using System.Text;

public static class CRYPT
{
    /// <summary>
    /// Plain JSON starts with '{' or '[' once a byte-order mark and white space are skipped.
    /// </summary>
    private static bool IsPlain(string s)
    {
        s = s.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return s.StartsWith("{") || s.StartsWith("[");
    }

    /// <summary>
    /// Returns the file's JSON text; a missing file throws as File.ReadAllText does.
    /// </summary>
    public static string Dec(string path)
    {
        string s = File.ReadAllText(path);
        if (!IsPlain(s))
            throw new NotSupportedException("Encrypted data cannot be read: " + path);
        return s;
    }

    /// <summary>
    /// Null for plain data, which callers then use as it is.
    /// </summary>
    public static byte[] Dec(byte[] data)
    {
        if (IsPlain(Encoding.UTF8.GetString(data)))
            return null;
        throw new NotSupportedException("Encrypted data cannot be read");
    }

    /// <summary>
    /// Would turn a downloaded file into plain JSON in place; a plain file stays as it is.
    /// </summary>
    public static void Dec2(string path)
    {
        Dec(path);
    }

    /// <summary>
    /// Stores the text as plain UTF-8, which Dec(path) reads back.
    /// </summary>
    public static byte[] Enc(string s)
    {
        return Encoding.UTF8.GetBytes(s);
    }
}
