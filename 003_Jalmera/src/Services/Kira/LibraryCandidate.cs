using System.Text.Json.Nodes;

namespace Jalmera.Services.Kira;

/// <summary>One library host of the workshop as KIRA lists it: whether it is ready (status),
/// what it is for (role), which library (slug) from which provider, and its licence gate.</summary>
public sealed class LibraryCandidate
{
    public string Status { get; init; } = "";
    public string Role { get; init; } = "";
    public string Slug { get; init; } = "";
    public string Provider { get; init; } = "";
    public bool Gated { get; init; }
    public int GatedRank { get; init; }
    public int Documents { get; init; }

    public static LibraryCandidate From(JsonObject host) => new()
    {
        Status = host["status"]?.GetValue<string>() ?? "",
        Role = host["role"]?.GetValue<string>() ?? "",
        Slug = host["slug"]?.GetValue<string>() ?? "",
        Provider = host["provider"]?.GetValue<string>() ?? "",
        Gated = host["gated"]?.GetValue<bool>() == true,
        GatedRank = host["gated_rank"]?.GetValue<int>() ?? int.MaxValue,
        Documents = host["documents"]?.GetValue<int>() ?? 0,
    };
}

/// <summary>The words a library search answers with.</summary>
public enum LibraryStatus { Routed, Unavailable }

public static class LibraryWire
{
    /// <summary>The hosts of a "libraries" answer: a bare array, or an object holding "hosts".</summary>
    public static IReadOnlyList<LibraryCandidate> Hosts(this string json)
        => ((JsonNode.Parse(json) is JsonObject o ? o["hosts"] : JsonNode.Parse(json)) as JsonArray ?? [])
            .OfType<JsonObject>().Select(LibraryCandidate.From).ToArray();

    public static string Wire(this LibraryStatus status) => status switch
    {
        LibraryStatus.Routed => "routed",
        _ => "unavailable",
    };
}
