using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services;

/// <summary>
/// One element OmniParser finds on a screenshot: "text" or "icon", its content, its box as
/// fractions of the image (x1, y1, x2, y2) and whether it can be interacted with.
/// </summary>
public sealed record ParsedElement(string Type, string Content, double[] Box, bool Interactive);

/// <summary>Client of an OmniParser server (POST parse/ with the screenshot in base64).</summary>
public static class OmniParserClient
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>JALMERA_OMNIPARSER_URL, else the server's own default address on this machine.</summary>
    public static Uri Address => new(Environment.GetEnvironmentVariable("JALMERA_OMNIPARSER_URL") is { Length: > 0 } url
        ? url.TrimEnd('/') + "/" : "http://127.0.0.1:8000/");

    /// <summary>The elements of the screenshot whose content holds the query; all of them for an empty query.</summary>
    public static async Task<List<ParsedElement>> SearchAsync(string query, byte[] png)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(Address, "parse/"), new { base64_image = Convert.ToBase64String(png) });
        response.EnsureSuccessStatusCode();
        var parsed = await response.Content.ReadFromJsonAsync<JsonObject>();
        return (parsed?["parsed_content_list"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(e => new ParsedElement(e["type"]?.ToString() ?? "", e["content"]?.ToString() ?? "",
                (e["bbox"] as JsonArray ?? []).Select(v => v?.GetValue<double>() ?? 0).ToArray(),
                e["interactivity"] is JsonValue i && i.TryGetValue<bool>(out var interactive) && interactive))
            .Where(e => e.Content.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
