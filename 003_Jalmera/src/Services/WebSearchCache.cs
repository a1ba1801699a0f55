using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services;

/// <summary>Durable per-Workshop web-search answer cache.</summary>
public sealed class WebSearchCache
{
    private readonly string _root;
    private readonly Func<DateTimeOffset>? _clock;
    private readonly object _gate;

    /// <summary>
    ///     Creates the cache under a product-owned root (machine-local).
    /// </summary>
    public WebSearchCache(string root, Func<DateTimeOffset>? clock = null)
    {
        _root = root;
        _clock = clock;
        _gate = new object();
    }

    /// <summary>Reuse window for a prior answer.</summary>
    public static readonly TimeSpan Validity = TimeSpan.FromDays(30);

    /// <summary>
    /// An injected clock lets tests control time; otherwise UTC now is used.
    /// </summary>
    private DateTimeOffset Now => _clock?.Invoke() ?? DateTimeOffset.UtcNow;

    /// <summary>
    /// The stored record for the workshop and cleaned query, or null when there is none, it cannot
    /// be read, or it was fetched more than Validity ago.
    /// </summary>
    public JsonObject? Find(string workshop, string query)
    {
        var path = PathOf(workshop, query);
        lock (_gate)
        {
            try
            {
                if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject record) return null;
                return record["fetched_at"]?.GetValue<DateTimeOffset>() is { } fetched && Now - fetched <= Validity ? record : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Keeps the answer's summary and sources with the time it was fetched, and returns that
    /// record, the same shape Find gives back.
    /// </summary>
    public JsonObject Store(string workshop, string query, JsonObject answer)
    {
        var record = new JsonObject
        {
            ["query"] = query,
            ["fetched_at"] = Now,
            ["summary"] = answer["summary"]?.DeepClone(),
            ["sources"] = answer["sources"]?.DeepClone() ?? new JsonArray(),
        };
        var path = PathOf(workshop, query);
        lock (_gate) LocalJson.Save(path, record);
        return record;
    }

    private string PathOf(string workshop, string query)
    {
        // Only ASCII letters and digits survive, capped at 64, so a workshop name cannot escape
        // the cache root or form a path separator.
        var ws = new string(workshop.Where(char.IsAsciiLetterOrDigit).Take(64).ToArray());
        // A name with no usable characters falls back to one shared folder.
        if (ws.Length == 0) ws = "local";
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Voice.WebQueryFilter.Key(query)));
        // Keeps the first 32 hex characters, i.e. 128 bits of the SHA-256 digest, as the file
        // name.
        var name = Convert.ToHexString(digest)[..32].ToLowerInvariant();
        return System.IO.Path.Combine(_root, "web-cache", ws, name + ".json");
    }
}
