// STAND-IN, not a model: it answers on loopback the model provider's endpoints that Jalmera's voice
// backend and client call (below /v1/: responses, audio/transcriptions, audio/speech,
// realtime/client_secrets and the realtime WebSocket), so both can run on a machine without the
// provider. Nothing is canned: a transcript says how much audio came, a reply is built from the
// input text (or the tool outputs), a tool is called when the input names it, speech is a tone
// sequence as long as its text.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jalmera.Stubs.Provider;

public static class ProviderStandIn
{
    /// <summary>Usage: Provider &lt;port&gt;. Serves http://127.0.0.1:&lt;port&gt;/v1/.</summary>
    public static void Main(string[] args) => Create(int.Parse(args[0], CultureInfo.InvariantCulture)).Run();

    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(server => server.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.UseWebSockets();
        // Realtime client secrets: secret -> the session's model, language and expiry.
        var secrets = new ConcurrentDictionary<string, (string Model, string Language, DateTimeOffset Expires)>();
        var api = app.MapGroup("/v1");
        // Like the provider, every call needs a bearer: an API key, or a client secret for realtime.
        api.AddEndpointFilter(async (context, next) =>
            Bearer(context.HttpContext.Request) is null ? Error(401, "invalid_api_key", null) : await next(context));
        api.MapPost("responses", async (HttpRequest request) =>
            await JsonNode.ParseAsync(request.Body) is JsonObject body ? Respond(body) : Error(400, "invalid_json", null));
        api.MapPost("audio/transcriptions", TranscribeAsync);
        api.MapPost("audio/speech", SpeakAsync);
        api.MapPost("realtime/client_secrets", async (HttpRequest request) =>
        {
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject body || body["session"] is not JsonObject session
                || session["model"]?.GetValue<string>() is not { Length: > 0 } model) return Error(400, "missing_required_parameter", "session.model");
            var seconds = body["expires_after"]?["seconds"]?.GetValue<int>() ?? 600;
            var expires = DateTimeOffset.UtcNow.AddSeconds(seconds);
            var secret = "ek_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            secrets[secret] = (model, session["audio"]?["input"]?["transcription"]?["language"]?.GetValue<string>() ?? "es", expires);
            return Results.Json(new JsonObject { ["value"] = secret, ["expires_at"] = expires.ToUnixTimeSeconds(), ["session"] = session.DeepClone() });
        });
        api.MapGet("realtime", async (HttpContext context) =>
        {
            // The client secret is the bearer, and the session it opened fixes the model.
            if (!context.WebSockets.IsWebSocketRequest) return Error(400, "websocket_required", null);
            if (!secrets.TryGetValue(Bearer(context.Request)!, out var session) || session.Expires < DateTimeOffset.UtcNow
                || context.Request.Query["model"] != session.Model) return Error(401, "invalid_client_secret", null);
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await new RealtimeConversation(socket, session.Language).RunAsync(context.RequestAborted);
            return Results.Empty;
        });
        return app;
    }

    private static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : null;

    internal static IResult Error(int status, string code, string? param) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["param"] = param, ["message"] = code } }, statusCode: status);

    internal static string Id(string prefix) => prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));

    /// <summary>What a transcript of so many seconds of speech says, in the session's language.</summary>
    internal static string Said(double seconds, string? language) =>
        string.Format(CultureInfo.InvariantCulture, language == "en" ? "I spoke for {0:0.0} seconds." : "Hablé durante {0:0.0} segundos.", seconds);

    /// <summary>
    /// Speech for a text: PCM16 mono at 24 kHz, 60 ms per character, a tone whose pitch follows the
    /// character (silence for a space).
    /// </summary>
    internal static byte[] Speech(string text)
    {
        const int perChar = 1440;
        var pcm = new byte[text.Length * perChar * 2];
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i])) continue;
            var hertz = 150 + text[i] % 40 * 10;
            for (var n = 0; n < perChar; n++)
                BitConverter.TryWriteBytes(pcm.AsSpan((i * perChar + n) * 2), (short)(4000 * Math.Sin(2 * Math.PI * hertz * n / 24000)));
        }
        return pcm;
    }

    /// <summary>The texts of the user's input: a plain string, or message contents; images counted.</summary>
    internal static (List<string> Texts, int Images) Read(JsonNode? input)
    {
        var texts = new List<string>();
        var images = 0;
        if (input is JsonValue plain) texts.Add(plain.GetValue<string>());
        foreach (var item in input as JsonArray ?? [])
        {
            if (item?["role"]?.GetValue<string>() is not (null or "user")) continue;
            if (item?["content"] is JsonValue text) texts.Add(text.GetValue<string>());
            foreach (var part in item?["content"] as JsonArray ?? [])
                if (part?["type"]?.GetValue<string>() is "input_image") images++;
                else if ((part?["text"] ?? part?["transcript"])?.GetValue<string>() is { } said) texts.Add(said);
        }
        return (texts, images);
    }

    /// <summary>The newest user words (after the last "User: " when the text carries a case).</summary>
    internal static string Question(List<string> texts)
    {
        var last = texts.LastOrDefault() ?? "";
        return last[(last.LastIndexOf("User: ", StringComparison.Ordinal) is var at and >= 0 ? at + 6 : 0)..].Trim();
    }

    /// <summary>A reply built from the question, or from the tool results when there are some.</summary>
    internal static string Reply(string question, int images, List<string> results)
    {
        var reply = results.Count > 0 ? "Tool results: " + string.Join(" ", results) : "Re: " + question;
        return images > 0 ? reply + $" (with {images} image{(images == 1 ? "" : "s")})" : reply;
    }

    private static IResult Respond(JsonObject body)
    {
        if (body["model"]?.GetValue<string>() is not { Length: > 0 } model) return Error(400, "missing_required_parameter", "model");
        var (texts, images) = Read(body["input"]);
        var tools = body["tools"] as JsonArray ?? [];
        var results = (body["input"] as JsonArray ?? []).Where(i => i?["type"]?.GetValue<string>() == "function_call_output")
            .Select(i => i!["output"]!.ToString()).ToList();
        var output = new JsonArray();
        var words = string.Join("\n", texts).ToLowerInvariant();
        if (tools.Any(t => t?["type"]?.GetValue<string>() == "web_search"))
        {
            // A search for the query the input names, with one page found about it.
            var query = Question(texts) is var asked && asked.StartsWith("Search: ", StringComparison.Ordinal) ? asked[8..] : asked;
            var url = "https://example.com/search/" + Uri.EscapeDataString(query);
            output.Add(new JsonObject
            {
                ["type"] = "web_search_call", ["id"] = Id("ws"), ["status"] = "completed",
                ["action"] = new JsonObject { ["type"] = "search", ["query"] = query, ["sources"] = new JsonArray(new JsonObject { ["url"] = url, ["title"] = query }) },
            });
            output.Add(Message("One page was found for " + query + ".", new JsonObject { ["type"] = "url_citation", ["url"] = url + "?utm_source=openai", ["title"] = query }));
        }
        // A function tool is called once, when every word of its name is in the input.
        else if (results.Count == 0 && Call(tools, words, Question(texts)) is { } called) output.Add(called);
        else output.Add(Message(Reply(Question(texts), images, results), null));
        return Results.Json(new JsonObject
        {
            ["id"] = Id("resp"), ["object"] = "response", ["model"] = model, ["status"] = "completed", ["output"] = output,
            ["usage"] = Usage(body["input"]?.ToJsonString().Length ?? 0, output.ToJsonString().Length),
        });
    }

    /// <summary>
    /// A call of the first function tool every word of whose name is in the words (search_library for
    /// "search the library for…"), each string parameter its schema declares given the question; null
    /// when the words name none.
    /// </summary>
    internal static JsonObject? Call(JsonArray tools, string words, string question)
    {
        if (tools.FirstOrDefault(t => t?["name"]?.GetValue<string>() is { } name && name.Split('_').All(words.Contains)) is not { } tool) return null;
        var arguments = new JsonObject();
        foreach (var (name, schema) in tool["parameters"]?["properties"] as JsonObject ?? [])
            if (schema?["type"]?.ToString() == "string") arguments[name] = question;
        return new JsonObject
        {
            ["type"] = "function_call", ["id"] = Id("fc"), ["call_id"] = Id("call"), ["name"] = tool["name"]!.DeepClone(),
            ["arguments"] = arguments.ToJsonString(), ["status"] = "completed",
        };
    }

    internal static JsonObject Usage(int inputChars, int outputChars) => new()
    {
        ["input_tokens"] = inputChars / 4, ["output_tokens"] = outputChars / 4, ["total_tokens"] = inputChars / 4 + outputChars / 4,
    };

    private static JsonObject Message(string text, JsonObject? citation) => new()
    {
        ["type"] = "message", ["id"] = Id("msg"), ["role"] = "assistant", ["status"] = "completed",
        ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text, ["annotations"] = citation is null ? new JsonArray() : new JsonArray(citation) }),
    };

    private static async Task<IResult> TranscribeAsync(HttpRequest request)
    {
        if (!request.HasFormContentType || (await request.ReadFormAsync()) is not { } form || form.Files["file"] is not { } file)
            return Error(400, "missing_required_parameter", "file");
        using var read = new MemoryStream();
        await file.CopyToAsync(read);
        var wav = read.ToArray();
        // RIFF chunks: "fmt " gives channels, rate and bits; "data" the samples.
        int channels = 0, rate = 0, bits = 0, at = 12;
        byte[]? data = null;
        while (wav.Length >= 12 && at + 8 <= wav.Length)
        {
            var size = BitConverter.ToInt32(wav, at + 4);
            var chunk = wav.AsSpan(at + 8, Math.Clamp(size, 0, wav.Length - at - 8));
            if (wav.AsSpan(at, 4).SequenceEqual("fmt "u8) && chunk.Length >= 16)
                (channels, rate, bits) = (BitConverter.ToInt16(chunk[2..]), BitConverter.ToInt32(chunk[4..]), BitConverter.ToInt16(chunk[14..]));
            if (wav.AsSpan(at, 4).SequenceEqual("data"u8)) data = chunk.ToArray();
            at += 8 + Math.Max(size, 0) + (size & 1);
        }
        if (data is null || channels * rate * bits == 0) return Error(400, "invalid_value", "file");
        // Silence transcribes to nothing.
        var text = data.All(b => b == 0) ? "" : Said(data.Length / (channels * rate * bits / 8.0), form["language"]);
        return Results.Json(new JsonObject { ["text"] = text });
    }

    private static async Task<IResult> SpeakAsync(HttpRequest request, HttpResponse response)
    {
        if (await JsonNode.ParseAsync(request.Body) is not JsonObject body || body["input"]?.GetValue<string>() is not { Length: > 0 } input)
            return Error(400, "missing_required_parameter", "input");
        if (body["response_format"]?.GetValue<string>() is not (null or "pcm")) return Error(400, "unsupported_value", "response_format");
        // Raw PCM16 mono 24 kHz, written as it is made, the way the provider streams it.
        response.ContentType = "audio/pcm";
        var pcm = Speech(input);
        for (var at = 0; at < pcm.Length; at += 9600)
        {
            await response.Body.WriteAsync(pcm.AsMemory(at, Math.Min(9600, pcm.Length - at)));
            await response.Body.FlushAsync();
        }
        return Results.Empty;
    }
}
