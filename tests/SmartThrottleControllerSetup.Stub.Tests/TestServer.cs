using System.Net;
using System.Net.Sockets;

namespace SmartThrottleControllerSetup.Stub.Tests;

/// <summary>
/// A small HttpListener on 127.0.0.1, started once on a free port; STUB_API_BASE_URL points at it
/// before StubConfig is first read. Each test sets <see cref="Handler"/> first, which starts it.
/// </summary>
internal static class TestServer
{
    public static readonly string BaseUrl = "http://127.0.0.1:" + FreePort();
    public static Func<string, (int Status, byte[] Body)> Handler = null!;

    static TestServer()
    {
        Environment.SetEnvironmentVariable("STUB_API_BASE_URL", BaseUrl);
        var listener = new HttpListener();
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                var (status, body) = Handler(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
