// Stand-ins for the servers the program talks to, as one console program on 127.0.0.1: the licence
// server (LicenceServer, always refuses) and the update server (UpdateServer, the updater's
// protocol). Each service is one IStandIn with its own port; another one is added to the list in
// Main beside these.
//
//   dotnet run --project stubs/Servers -- [--licence-port N] [--update-port N] [--update-dir DIR]
//
// The default ports are those of AppData/settings.cfg (LicenseURL, UpdateURL).
namespace Servers;

public static class Program
{
    public static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--") || args[i] == "--help")
                return Usage();
            opt[args[i]] = i + 1 < args.Length ? args[++i] : "";
        }
        int Port(string name, int def) => opt.TryGetValue(name, out var v) ? int.Parse(v) : def;
        string dir = opt.GetValueOrDefault("--update-dir");

        var services = new List<IStandIn>
        {
            new LicenceServer(Port("--licence-port", LicenceServer.DefaultPort)),
            new UpdateServer(Port("--update-port", UpdateServer.DefaultPort), dir),
            new Adapter(Port("--adapter-port", Adapter.DefaultPort)),
        };

        foreach (var s in services)
        {
            s.Start();
            Console.WriteLine(s.Name + " on 127.0.0.1:" + s.Port);
        }
        if (dir == null)
            Console.WriteLine("update server: no --update-dir, so it serves no file");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        foreach (var s in services)
            s.Dispose();
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: Servers [--licence-port N] [--update-port N] [--update-dir DIR] [--adapter-port N]");
        return 2;
    }
}
