using System.Net;
using System.Net.Sockets;

namespace Jalmera.Tests;

/// <summary>Free ports and HTTP listeners on 127.0.0.1 for the tests.</summary>
internal static class Loopback
{
    // Below the ephemeral range, so outgoing connections never take a port before its server binds it;
    // one shared counter hands each number out once per run, from a random start.
    private const int First = 20000, Count = 12000;
    private static int _next = Random.Shared.Next(Count);

    public static int FreePort()
    {
        while (true)
        {
            var port = First + Interlocked.Increment(ref _next) % Count;
            try
            {
                var free = new TcpListener(IPAddress.Loopback, port);
                free.Start();
                free.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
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
