// Stand-in for TechKit's licence service, the server KeygenTechnicianLicense posts to. It refuses
// every licence request the way the service refuses one: 403 for /v3/trial, /v3/activate,
// /v3/refresh and /v3/deactivate. It issues no licence and signs nothing. /checkout, the Buy
// page, only says that nothing is sold here. It listens on the address the build's placeholder
// settings name (src/Licensing/KeygenSandbox.json).
using System.Net;
using System.Text;

namespace TechKit.Stubs;

public static class LicenseServer
{
    public const string Prefix = "http://127.0.0.1:47521/";

    public static void Main()
    {
        using var listener = Start();
        Console.WriteLine($"Stand-in licence service on {Prefix}: every licence request is refused. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts answering on a pool thread until the listener is stopped.</summary>
    public static HttpListener Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                // HttpListener answers a POST without a body (411) itself and still hands it on,
                // with its response already closed; the loop goes on to the next request.
                try { Answer(context); }
                catch (ObjectDisposedException) { }
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var (status, text) = context.Request.HttpMethod == "POST" && path is "/v3/trial" or "/v3/activate" or "/v3/refresh" or "/v3/deactivate"
            ? (403, "Refused by the stand-in licence service.")
            : path == "/checkout" ? (200, "This is the stand-in licence service. Nothing is sold here.")
            : (404, "Not found.");
        var body = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
