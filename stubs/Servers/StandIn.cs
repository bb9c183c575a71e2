// Stand-in for the servers the program talks to: what every service of stubs/Servers is (a name,
// a 127.0.0.1 port, start and stop), and the HTTP one the licence and update servers build on.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Servers;

/// <summary>One service of the console program, listening on 127.0.0.1.</summary>
public interface IStandIn : IDisposable
{
    string Name { get; }
    /// <summary>The port listened on; before Start, 0 means "pick a free one".</summary>
    int Port { get; }
    void Start();
}

/// <summary>The answer of an HTTP stand-in to one request.</summary>
public record Reply(int Status, string ContentType, string Body);

/// <summary>
/// An HTTP server on http://127.0.0.1:Port/ answering every path and method through Answer, each
/// request on its own task. The requests seen are kept in Requests ("METHOD path body").
/// </summary>
public abstract class HttpStandIn : IStandIn
{
    HttpListener listener;
    readonly ConcurrentQueue<string> requests = new();

    protected HttpStandIn(int port) => Port = port;

    public abstract string Name { get; }
    public int Port { get; private set; }
    public string Url => "http://127.0.0.1:" + Port + "/";
    public IReadOnlyCollection<string> Requests => requests;

    protected abstract Reply Answer(string method, string path, string body);

    public void Start()
    {
        for (int attempt = 0; ; attempt++)
        {
            int port = Port != 0 ? Port : FreePort();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try
            {
                l.Start();
            }
            catch (HttpListenerException) when (Port == 0 && attempt < 5)
            {
                l.Close();
                continue; // the free port was taken meanwhile
            }
            listener = l;
            Port = port;
            break;
        }
        var started = listener;
        Task.Run(() => Loop(started));
    }

    /// <summary>A port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    async Task Loop(HttpListener l)
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await l.GetContextAsync();
            }
            catch (Exception) when (!l.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        try
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = r.ReadToEnd();
            string path = ctx.Request.Url?.AbsolutePath ?? "/";
            requests.Enqueue(ctx.Request.HttpMethod + " " + path + " " + body);
            Reply reply;
            try
            {
                reply = Answer(ctx.Request.HttpMethod, path, body);
            }
            catch (Exception e)
            {
                reply = new Reply(500, "text/plain", e.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
        }
        catch (Exception)
        {
            // the client went away
        }
        finally
        {
            try { ctx.Response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose()
    {
        var l = listener;
        listener = null;
        if (l == null)
            return;
        try { l.Stop(); } catch (Exception) { }
        l.Close();
    }
}
