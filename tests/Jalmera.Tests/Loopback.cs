using System.Net;
using System.Net.Sockets;

namespace Jalmera.Tests;

/// <summary>Free ports and HTTP listeners on 127.0.0.1 for the tests.</summary>
internal static class Loopback
{
    public static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    public static HttpListener Listen(out string address)
    {
        address = $"http://127.0.0.1:{FreePort()}/";
        var server = new HttpListener();
        server.Prefixes.Add(address);
        server.Start();
        return server;
    }
}
