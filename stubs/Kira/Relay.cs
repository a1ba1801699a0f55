// Stand-in for KIRA's model relay (/functions/v1/relay/<provider path>), which meters the voice
// backend's model use: it forwards the request to the provider base URL given at start only for
// a signed-in user whose workshop's access is open, and otherwise refuses with kira-access-none;
// realtime usage reports (usage/realtime) are metered here.
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Relay
{
    public static void Map(WebApplication app, Store store, Uri? provider)
    {
        var http = new HttpClient();
        var forwarded = new[] { "X-Jalmera-Session", "Accept" };
        app.Map("/functions/v1/relay/{**path}", async (string path, HttpRequest request, CancellationToken token) =>
        {
            if (store.User(request) is not { } user) return Error(401, "kira-session-required");
            lock (store.Gate)
                if (!user.Workshops.Any(store.OpenAccess.Contains)) return Error(403, "kira-access-none");
            // Usage of the realtime conversation is metered here, not at the provider.
            if (path == "usage/realtime")
            {
                var usage = await request.ReadFromJsonAsync<JsonObject>(token);
                lock (store.Gate)
                    foreach (var item in usage?["items"] as JsonArray ?? [])
                        store.Usage.Add((user.Id, item?.DeepClone()));
                return Results.NoContent();
            }
            if (provider is null) return Error(503, "relay-not-configured");
            using var outgoing = new HttpRequestMessage(new HttpMethod(request.Method),
                new Uri(new Uri(provider.ToString().TrimEnd('/') + "/"), path + request.QueryString));
            if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
            {
                var body = new MemoryStream();
                await request.Body.CopyToAsync(body, token);
                outgoing.Content = new ByteArrayContent(body.ToArray());
                if (request.ContentType is { } type) outgoing.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            // The relay calls the provider with KIRA's own credential, never the user's token.
            outgoing.Headers.Authorization = new("Bearer", "kira-relay");
            foreach (var name in forwarded)
                if (request.Headers.TryGetValue(name, out var value)) outgoing.Headers.TryAddWithoutValidation(name, value.ToString());
            using var answer = await http.SendAsync(outgoing, token);
            request.HttpContext.Response.StatusCode = (int)answer.StatusCode;
            request.HttpContext.Response.ContentType = answer.Content.Headers.ContentType?.ToString();
            await answer.Content.CopyToAsync(request.HttpContext.Response.Body, token);
            return Results.Empty;
        });
    }

    // The provider's error shape, which the voice backend reads.
    private static IResult Error(int status, string code)
        => Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = code, ["param"] = null } }, statusCode: status);
}
