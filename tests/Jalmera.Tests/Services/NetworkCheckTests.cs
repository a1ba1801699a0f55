using System.Net;
using System.Net.Sockets;
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class NetworkCheckTests
{
    [Fact]
    public async Task InternetIsVerifiedOnlyByTheConnectTestText()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = System.Text.Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath == "/ok" ? "Microsoft Connect Test" : "<html>Wi-Fi login</html>");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var verified = await NetworkCheck.CheckAsync(CancellationToken.None, new Uri($"http://127.0.0.1:{port}/ok"));
        Assert.True(verified.InternetVerified);
        Assert.Null(verified.Error);

        var portal = await NetworkCheck.CheckAsync(CancellationToken.None, new Uri($"http://127.0.0.1:{port}/portal"));
        Assert.False(portal.InternetVerified);
        Assert.Contains("unexpected-content", portal.Error);
        Assert.All(portal.Links, link => Assert.False(IPAddress.IsLoopback(IPAddress.Parse(link.Address))));
    }
}
