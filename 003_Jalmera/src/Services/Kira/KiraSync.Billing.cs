using System.Text.Json.Nodes;
namespace Jalmera.Services.Kira;

public sealed partial class KiraSync : IDisposable
{
    // One billing round trip: returns the server's status and, when it is a
    // Stripe page, the URL to open.
    private async Task<(string, string?)> UrlAsync(string route, JsonObject body, CancellationToken token)
    {
        KiraClient kira = Client();
        string sealed_ = await SessionAsync(token);
        JsonNode answer = await kira.BillingAsync(route, body, sealed_, token);
        // A missing or non-string status counts as "error", so callers never see null here.
        string status = answer?["status"]?.GetValue<string>() ?? "error";
        string url = answer?["url"]?.GetValue<string>();
        Log(route, null, status);
        // A successful checkout reports "checkout" rather than "ok"; any URL that IsStripePage
        // rejects is dropped, leaving null.
        return (status == "ok" && route == "checkout" ? "checkout" : status,
            url != null && IsStripePage(url) ? url : null);
    }
}
