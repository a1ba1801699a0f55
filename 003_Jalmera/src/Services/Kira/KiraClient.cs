using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalmera.Services.Kira;

/// <summary>
/// HTTP client for the KIRA server (a Supabase project): sign-in (GoTrue, <c>auth/v1</c>), rows
/// and RPCs (PostgREST, <c>rest/v1</c>), photo storage (<c>storage/v1</c>), billing and access
/// requests (<c>functions/v1</c>). Every failure surfaces as a <see cref="KiraException"/>.
/// </summary>
public sealed class KiraClient : IDisposable
{
    public const string PhotoBucket = "case-photos";
    private const string AccessPrefix = "kira-access-";
    private readonly HttpClient _http;
    private readonly KiraConfig _config;
    private string? _refused;

    /// <summary>
    /// A <c>kira-access-&lt;state&gt;</c> refusal raises the state; a row or photo write accepted
    /// after a refusal raises null.
    /// </summary>
    public event Action<string?>? AccessChanged;

    /// <summary>
    /// Without a handler of the caller's, one is built that follows no redirect, so the token
    /// never goes to another host.
    /// </summary>
    public KiraClient(KiraConfig config, HttpMessageHandler? handler)
    {
        _config = config;
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }, handler is null)
        {
            BaseAddress = config.Url,
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public Task<KiraSession> SignInAsync(string email, string password, CancellationToken token)
        => SessionAsync("auth/v1/token?grant_type=password", new JsonObject { ["email"] = email.Trim(), ["password"] = password }, token);

    public Task<KiraSession> RefreshAsync(string refreshToken, CancellationToken token)
        => SessionAsync("auth/v1/token?grant_type=refresh_token", new JsonObject { ["refresh_token"] = refreshToken }, token);

    public Task<KiraSession> VerifyCodeAsync(string email, string code, CancellationToken token)
        => SessionAsync("auth/v1/verify", new JsonObject { ["type"] = "email", ["email"] = email.Trim(), ["token"] = code.Trim() }, token);

    /// <summary>
    /// True when the account is ready to use (a session came back); false when KIRA first wants
    /// the e-mail confirmed.
    /// </summary>
    public async Task<bool> SignUpAsync(string email, string password, string language, CancellationToken token)
    {
        var reply = await JsonAsync(HttpMethod.Post, "auth/v1/signup", new JsonObject
        {
            ["email"] = email.Trim(), ["password"] = password, ["data"] = new JsonObject { ["language"] = language },
        }, null, token);
        return reply?["access_token"] is not null;
    }

    public Task SignOutAsync(string accessToken, CancellationToken token)
        => JsonAsync(HttpMethod.Post, "auth/v1/logout", null, accessToken, token);

    public Task SendCodeAsync(string email, CancellationToken token)
        => JsonAsync(HttpMethod.Post, "auth/v1/otp", new JsonObject { ["email"] = email.Trim(), ["create_user"] = false }, null, token);

    /// <summary>
    /// Reads a GoTrue session: <c>access_token</c>, <c>refresh_token</c>, <c>expires_at</c> (unix
    /// seconds) or else <c>expires_in</c>, and the user's id and e-mail.
    /// </summary>
    public static KiraSession ParseSession(JsonNode? node)
    {
        JsonNode Field(JsonNode? parent, string name) => parent?[name] ?? throw new KiraException("bad-session", 0);
        try
        {
            var expires = node?["expires_at"] is { } at
                ? DateTimeOffset.FromUnixTimeSeconds(at.GetValue<long>())
                : DateTimeOffset.UtcNow.AddSeconds(Field(node, "expires_in").GetValue<long>());
            var user = Field(node, "user");
            return new KiraSession(Field(node, "access_token").GetValue<string>(), Field(node, "refresh_token").GetValue<string>(),
                expires, Field(user, "id").GetValue<Guid>(), Field(user, "email").GetValue<string>());
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException) { throw new KiraException("bad-session", 0); }
    }

    public async Task<IReadOnlyList<KiraWorkshop>> WorkshopsAsync(string access, CancellationToken token)
        => (await SelectAsync("workshops?select=id,name,kind", access, token)).AsArray()
            .Select(w => new KiraWorkshop(w!["id"]!.GetValue<Guid>(), w["name"]!.GetValue<string>(), w["kind"]!.GetValue<string>()))
            .ToArray();

    public Task<JsonNode?> RpcAsync(string name, JsonObject body, string access, CancellationToken token)
        => JsonAsync(HttpMethod.Post, "rest/v1/rpc/" + name, body, access, token);

    public async Task<JsonNode> SelectAsync(string pathAndQuery, string access, CancellationToken token)
        => await JsonAsync(HttpMethod.Get, "rest/v1/" + pathAndQuery, null, access, token) ?? throw new KiraException("empty-reply", 200);

    /// <summary>
    /// Inserts the row unless one with the same primary key exists; a duplicate on another unique
    /// key still fails (23505).
    /// </summary>
    public Task UpsertIgnoreAsync(string table, JsonObject row, string access, CancellationToken token)
        => JsonAsync(HttpMethod.Post, "rest/v1/" + table, row, access, token, "resolution=ignore-duplicates,return=minimal");

    public Task PatchAsync(string pathAndQuery, JsonObject patch, string access, CancellationToken token)
        => JsonAsync(HttpMethod.Patch, "rest/v1/" + pathAndQuery, patch, access, token, "return=minimal");

    /// <summary>
    /// Overwrites an object already at the path, so a retry after a failed verification resends
    /// the same photo.
    /// </summary>
    public Task UploadAsync(string path, byte[] bytes, string contentType, string access, CancellationToken token)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        var request = new HttpRequestMessage(HttpMethod.Post, $"storage/v1/object/{PhotoBucket}/{path}") { Content = content };
        request.Headers.Add("x-upsert", "true");
        return SendAsync(request, access, token, true);
    }

    public Task<byte[]> DownloadAsync(string path, string access, CancellationToken token)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, $"storage/v1/object/authenticated/{PhotoBucket}/{path}"), access, token);

    public async Task<JsonNode> BillingAsync(string route, JsonObject body, string? access, CancellationToken token)
        => await JsonAsync(HttpMethod.Post, "functions/v1/billing/" + route, body, access, token) ?? throw new KiraException("empty-reply", 200);

    public Task<JsonNode?> RequestAccessAsync(string email, string password, string workshop, string contact, CancellationToken token)
        => JsonAsync(HttpMethod.Post, "functions/v1/access-request", new JsonObject
        {
            ["email"] = email.Trim(), ["password"] = password, ["workshop"] = workshop.Trim(), ["contact"] = contact.Trim(),
        }, null, token);

    public Task<JsonNode?> AccessStatusAsync(string? requestToken, CancellationToken token)
        => JsonAsync(HttpMethod.Post, "functions/v1/access-request/status", new JsonObject { ["token"] = requestToken }, null, token);

    /// <summary>
    /// A name-based (version 5 style, SHA-1) id: the same name always gives the same id, so a row
    /// sent twice is inserted once.
    /// </summary>
    public Guid StableId(string name)
    {
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(name)).AsSpan(0, 16).ToArray();
        hash[6] = (byte)(hash[6] & 0x0F | 0x50);
        hash[8] = (byte)(hash[8] & 0x3F | 0x80);
        return new Guid(hash, bigEndian: true);
    }

    private async Task<KiraSession> SessionAsync(string path, JsonObject body, CancellationToken token)
        => ParseSession(await JsonAsync(HttpMethod.Post, path, body, null, token));

    private async Task<JsonNode?> JsonAsync(HttpMethod method, string path, JsonNode? body, string? access, CancellationToken token, string? prefer = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (prefer is not null) request.Headers.Add("Prefer", prefer);
        // The row writes are the requests with a Prefer header.
        var reply = await SendAsync(request, access, token, prefer is not null);
        return reply.Length == 0 ? null : JsonNode.Parse(reply);
    }

    private async Task<byte[]> SendAsync(HttpRequestMessage request, string? access, CancellationToken token, bool write = false)
    {
        using (request)
        {
            request.Headers.Add("apikey", _config.PublishableKey);
            if (access is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            HttpResponseMessage response;
            byte[] body;
            try
            {
                response = await _http.SendAsync(request, token);
                body = await response.Content.ReadAsByteArrayAsync(token);
            }
            catch (HttpRequestException) { throw new KiraException("offline", 0); }
            // The HttpClient's own timeout, not the caller's cancellation.
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new KiraException("timeout", 0); }
            using (response)
            {
                var status = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    var code = ErrorCode(body) ?? "http-" + status;
                    if (code.StartsWith(AccessPrefix, StringComparison.Ordinal)) Refused(code[AccessPrefix.Length..]);
                    throw new KiraException(code, status);
                }
                // A write the server accepted shows the workshop's access is working again; reads
                // and RPCs such as the notices may answer while access is closed.
                if (write && _refused is not null) Refused(null);
                return body;
            }
        }
    }

    private void Refused(string? state)
    {
        if (_refused == state) return;
        _refused = state;
        AccessChanged?.Invoke(state);
    }

    // PostgREST {code, message}: a kira-access-* message wins over the SQL code; GoTrue
    // {error_code, msg} or legacy {error, error_description}; Functions and Storage {error}.
    private static string? ErrorCode(byte[] body)
    {
        JsonObject? error;
        try { error = JsonNode.Parse(body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
        static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        return Text(error?["message"]) is { } message && message.StartsWith(AccessPrefix, StringComparison.Ordinal)
            ? message
            : Text(error?["error_code"]) ?? Text(error?["code"]) ?? Text(error?["error"]);
    }

    public void Dispose() => _http.Dispose();
}
