// Stand-in for the update server of the updater (Dalverel.AutoUpdate.WebLink), by the updater's own
// protocol: the request is a form POST "c=" + the encoded JSON {"c":cmd,"id":...,"p":param}; the
// answer is the encoded JSON {"c":cmd,"d":"y,M,d,H,m,s,0" (UTC),"r":result,"o":payload}.
// - "gf" (get file): p is a path such as ver.json, <Dir>/index.json or <Dir>/<listed file>, served
//   from the folder given (--update-dir); o is the file's bytes encoded with salt 0x55, "" when the
//   file is missing (the updater then reads "no file").
// - "lic" (licence): every licence is refused: r "refused", o "" (the updater then holds an
//   expired licence with no name).
using System.Text;
using System.Text.Json;

namespace Servers;

public class UpdateServer : HttpStandIn
{
    public const int DefaultPort = 5181;
    readonly string root;

    /// <param name="dir">The folder served; null serves no file.</param>
    public UpdateServer(int port = DefaultPort, string dir = null) : base(port)
    {
        root = dir == null ? null : Path.GetFullPath(dir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
    }

    public override string Name => "update server";

    /// <summary>The commands answered, "cmd param", in order.</summary>
    public List<string> Commands { get; } = new();

    protected override Reply Answer(string method, string path, string body)
    {
        int at = body.IndexOf("c=", StringComparison.Ordinal);
        if (method != "POST" || at < 0)
            return new Reply(400, "text/plain", "expected a POST of c=<request>");
        string enc = body.Substring(at + 2);
        int amp = enc.IndexOf('&');
        if (amp >= 0)
            enc = enc.Substring(0, amp);

        string cmd, p;
        try
        {
            using var req = JsonDocument.Parse(Encoding.ASCII.GetString(UpdateCodec.Decode(enc, 0)));
            cmd = req.RootElement.GetProperty("c").GetString();
            p = req.RootElement.TryGetProperty("p", out var pe) ? pe.GetString() : "";
        }
        catch (Exception)
        {
            return new Reply(400, "text/plain", "bad request");
        }
        lock (Commands)
            Commands.Add(cmd + " " + p);

        string r, o = "";
        switch (cmd)
        {
            case "gf":
                var file = Find(p);
                if (file == null)
                    r = "not found";
                else
                {
                    r = "ok";
                    o = UpdateCodec.Encode(File.ReadAllBytes(file), 0x55);
                }
                break;
            case "lic":
                r = "refused";
                break;
            default:
                r = "unknown command";
                break;
        }

        var now = DateTime.UtcNow;
        string d = string.Join(",", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, 0);
        string json = JsonSerializer.Serialize(new { c = cmd, d, r, o });
        return new Reply(200, "text/plain", UpdateCodec.Encode(Encoding.ASCII.GetBytes(json), Random.Shared.Next(17, 119)));
    }

    /// <summary>The file p names inside the folder served, or null.</summary>
    string Find(string p)
    {
        if (root == null || string.IsNullOrEmpty(p))
            return null;
        string full = Path.GetFullPath(Path.Combine(root, p.TrimStart('/', '\\')));
        if (!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full))
            return null;
        return full;
    }
}

/// <summary>
/// The updater's text encoding (Dalverel.AutoUpdate.Crypt.B64Enc/B64Dec): three bytes, each XORed
/// with a salt, to four characters of its own 64-letter alphabet, '.' marking the missing ones. A
/// decoder given salt 0 takes the salt from the first byte, which must then be '{'.
/// </summary>
public static class UpdateCodec
{
    const string KeyStr = "TheQuickBrownF,xJ1mps4v32LazyD5gtHEqUICKbROWNf6Xj7MPS8V$9lAZYd0G.";

    public static string Encode(byte[] bytes, int salt)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < bytes.Length)
        {
            int s0 = salt ^ bytes[i++];
            int s1 = i < bytes.Length ? salt ^ bytes[i++] : -1;
            int s2 = s1 >= 0 && i < bytes.Length ? salt ^ bytes[i++] : -1;
            int i0 = (s0 >> 2) & 0x3F;
            int i1 = ((s0 << 4) & 0x30) | (s1 < 0 ? 0 : (s1 >> 4) & 0x0F);
            int i2 = s1 < 0 ? 0x40 : ((s1 << 2) & 0x3C) | (s2 < 0 ? 0 : (s2 >> 6) & 0x03);
            int i3 = s2 < 0 ? 0x40 : s2 & 0x3F;
            sb.Append(KeyStr[i0]).Append(KeyStr[i1]).Append(KeyStr[i2]).Append(KeyStr[i3]);
        }
        return sb.ToString();
    }

    public static byte[] Decode(string input, int salt)
    {
        if (input.Length % 4 != 0)
            throw new FormatException("length is not a multiple of 4");
        var r = new List<byte>();
        for (int i = 0; i < input.Length; i += 4)
        {
            int i0 = Index(input[i]), i1 = Index(input[i + 1]), i2 = Index(input[i + 2]), i3 = Index(input[i + 3]);
            int m0 = ((i0 << 2) & 0xFC) | ((i1 >> 4) & 0x03);
            if (i == 0 && salt == 0)
                salt = m0 ^ '{';
            r.Add((byte)(salt ^ m0));
            if (i2 != 0x40)
                r.Add((byte)(salt ^ (((i1 << 4) & 0xF0) | ((i2 >> 2) & 0x0F))));
            if (i3 != 0x40)
                r.Add((byte)(salt ^ (((i2 << 6) & 0xC0) | (i3 & 0x3F))));
        }
        return r.ToArray();
    }

    static int Index(char c)
    {
        int n = KeyStr.IndexOf(c);
        if (n < 0)
            throw new FormatException("not a letter of the encoding: " + c);
        return n;
    }
}
