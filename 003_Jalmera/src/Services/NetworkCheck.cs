using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Jalmera.Services;

/// <summary>One active local link: interface name, link type, IPv4 address and whether it has a gateway.</summary>
public sealed record NetworkLink(string Name, NetworkInterfaceType Type, string Address, bool Gateway);

/// <summary>Snapshot of the background network checks shown on the Connection page.</summary>
public sealed record NetworkReport(DateTimeOffset CheckedAt, IReadOnlyList<NetworkLink> Links, bool InternetVerified, string? Error);

/// <summary>The connection page's checks: the local links, then Internet access through Microsoft Connect Test.</summary>
public static class NetworkCheck
{
    /// <summary>Windows' own connectivity probe answers this exact text.</summary>
    public static readonly Uri ConnectTest = new("http://www.msftconnecttest.com/connecttest.txt");
    private const string ConnectTestText = "Microsoft Connect Test";

    /// <summary>IPv4 addresses of the interfaces that are up, loopback left out.</summary>
    public static IReadOnlyList<NetworkLink> LocalLinks() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n =>
            {
                var properties = n.GetIPProperties();
                var gateway = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                    && !g.Address.Equals(System.Net.IPAddress.Any));
                return properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a.Address))
                    .Select(a => new NetworkLink(n.Name, n.NetworkInterfaceType, a.Address.ToString(), gateway));
            })
            .ToList();

    /// <summary>
    /// Lists the links and asks the probe (Microsoft Connect Test unless another address is given)
    /// for its text. A reply with other content, such as a captive portal's page, is
    /// "unexpected-content"; no reply in 10 seconds is "timeout".
    /// </summary>
    public static async Task<NetworkReport> CheckAsync(CancellationToken token, Uri? probe)
    {
        var links = LocalLinks();
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        string? error = null;
        try
        {
            using var response = await http.GetAsync(probe ?? ConnectTest, token);
            var text = await response.Content.ReadAsStringAsync(token);
            if (!response.IsSuccessStatusCode || text.Trim() != ConnectTestText)
                error = $"http-{(int)response.StatusCode}-unexpected-content";
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { error = "timeout"; }
        catch (HttpRequestException e) { error = e.HttpRequestError.ToString(); }
        return new NetworkReport(DateTimeOffset.UtcNow, links, error == null, error);
    }
}
