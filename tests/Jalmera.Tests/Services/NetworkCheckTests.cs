/*
 * Serves a loopback page that answers the connect-test text on /ok and a login page on every other
 * path, then probes both addresses with NetworkCheck. Only the exact text counts as verified
 * internet; the login page yields an unexpected-content error.
 */
using System.Net;
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class NetworkCheckTests
{
    [Fact]
    public async Task InternetIsVerifiedOnlyByTheConnectTestText()
    {
        using var server = Loopback.Listen(out var address);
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

        var verified = await NetworkCheck.CheckAsync(CancellationToken.None, new Uri(address + "ok"));
        Assert.True(verified.InternetVerified);
        Assert.Null(verified.Error);

        var portal = await NetworkCheck.CheckAsync(CancellationToken.None, new Uri(address + "portal"));
        Assert.False(portal.InternetVerified);
        Assert.Contains("unexpected-content", portal.Error);
        // The reported links hold no loopback address, though the probe itself went to loopback.
        Assert.All(portal.Links, link => Assert.False(IPAddress.IsLoopback(IPAddress.Parse(link.Address))));
    }
}
