/*
 * This machine's serial, and the hiding of the licence record and bl.cfg.
 *
 * GetIntSno gives a stable id of this machine: the systemd/D-Bus machine id on Linux
 * (/etc/machine-id, /var/lib/dbus/machine-id), the MachineGuid of the registry on Windows, and the
 * machine's name when neither can be read. It is read once per process.
 *
 * Enc, Dec and EncDec stood for the original program's own scheme, which is not part of this tree.
 * None of them decodes anything:
 * - EncDec (BlCfg) returns the bytes unchanged, so bl.cfg must be the plain "[days,url,user,pass]"
 *   text; an encoded bl.cfg does not start with '[' and BlCfg ignores it.
 * - Enc (the licence record saved as the "Active" setting) returns "": without the scheme the
 *   record is not kept at all rather than kept readable.
 * - Dec (that record read back) returns "" whatever it is given, so a stored record, encoded or
 *   not, reads as no record and the licence is asked from the server again.
 */
using System;
using System.IO;

public static class HD
{
    static readonly Lazy<string> sno = new Lazy<string>(ReadSno);

    public static string GetIntSno()
    {
        return sno.Value;
    }

    static string ReadSno()
    {
        foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(f))
                {
                    var id = File.ReadAllText(f).Trim();
                    if (id != "")
                        return id;
                }
            }
            catch (Exception)
            {
            }
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                var id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
                if (!string.IsNullOrWhiteSpace(id))
                    return id.Trim();
            }
            catch (Exception)
            {
            }
        }

        return Environment.MachineName;
    }

    /// <summary>
    /// Keeps nothing: the record cannot be hidden without the original scheme.
    /// </summary>
    public static string Enc(string s)
    {
        return "";
    }

    /// <summary>
    /// Reads nothing: a stored record is not decoded, so it reads as no record.
    /// </summary>
    public static string Dec(string s)
    {
        return "";
    }

    /// <summary>
    /// Leaves the bytes as they are, so only a plain bl.cfg is read.
    /// </summary>
    public static byte[] EncDec(byte[] b)
    {
        return b;
    }
}
