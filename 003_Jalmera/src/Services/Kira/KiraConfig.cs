using System.Text;
using System.Text.Json;

namespace Jalmera.Services.Kira;

/// <summary>
/// Where KIRA is and the project's publishable key, kept in <c>kira-config.json</c> in the data
/// root as <c>{"url":"https://…","publishableKey":"…"}</c>. The key is public, so the file is
/// plain JSON, not a secret.
/// </summary>
public sealed class KiraConfig
{
    public const string FileName = "kira-config.json";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private KiraConfig(Uri url, string publishableKey)
    {
        Url = url;
        PublishableKey = publishableKey;
    }

    public Uri Url { get; }
    public string PublishableKey { get; }

    private sealed record Stored(string? Url, string? PublishableKey);

    /// <summary>
    /// Null when nothing is configured; a file that is unreadable, not JSON or holds a bad URL or
    /// key throws (IOException, JsonException, InvalidDataException).
    /// </summary>
    public static KiraConfig? Load(string root)
    {
        var path = Path.Combine(root, FileName);
        if (!File.Exists(path)) return null;
        var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Web) ?? throw new InvalidDataException(FileName);
        return Create(stored.Url ?? "", stored.PublishableKey ?? "");
    }

    public static void Save(string root, KiraConfig config)
        => LocalJson.Save(Path.Combine(root, FileName), new { url = config.Url, publishableKey = config.PublishableKey });

    /// <summary>
    /// Accepts an https URL (plain http only on loopback) and a publishable key: a Supabase
    /// <c>sb_publishable_…</c> key or a legacy anon JWT. A secret or service-role key is refused
    /// as <c>kira-admin-key</c>; anything else as <c>kira-key</c>.
    /// </summary>
    public static KiraConfig Create(string url, string publishableKey)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new InvalidDataException("kira-url");
        var key = publishableKey.Trim();
        if (key.StartsWith("sb_secret_", StringComparison.Ordinal) || Role(key) == "service_role")
            throw new InvalidDataException("kira-admin-key");
        if (!(key.StartsWith("sb_publishable_", StringComparison.Ordinal) && key.Length > 24
                && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-') || Role(key) == "anon"))
            throw new InvalidDataException("kira-key");
        return new KiraConfig(new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/"), key);
    }

    // The role claim of a JWT key, or null when the key is not a JWT.
    private static string? Role(string key)
    {
        var parts = key.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return json.RootElement.TryGetProperty("role", out var role) ? role.GetString() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
    }
}
