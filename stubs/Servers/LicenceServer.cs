// Stand-in for the licence server that the Splash page's Start asks (POST {"uuid":...} to the
// setting LicenseURL): it refuses every machine with 403 and a JSON reason, so nothing is cached
// and the Dashboard does not open.
using System.Text.Json;

namespace Servers;

public class LicenceServer : HttpStandIn
{
    public const int DefaultPort = 5180;

    public LicenceServer(int port = DefaultPort) : base(port) { }

    public override string Name => "licence server";

    protected override Reply Answer(string method, string path, string body)
    {
        return new Reply(403, "application/json", JsonSerializer.Serialize(new
        {
            status = "refused",
            message = "No licence for this machine."
        }));
    }
}
