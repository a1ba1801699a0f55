using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalmera.Backend;
using Jalmera.Stubs.Provider;
using Jalmera.Voice;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Jalmera.Tests.Backend;

/// <summary>
/// The voice backend as VoiceBackend.Create builds it, with the real OpenAiConversationProvider
/// pointed at the provider stand-in; both listen on free loopback ports.
/// </summary>
public sealed class VoiceBackendTests : IAsyncLifetime
{
    /// <summary>
    /// Client token given to every backend and sent by each backend client; the token test reuses
    /// it with an Origin header and also sends a same-length copy whose last character differs.
    /// </summary>
    private const string Token = "0123456789abcdef0123456789abcdef01";
    private readonly List<WebApplication> _apps = [];
    /// <summary>
    /// xUnit builds a new instance for each test, so all requests within one test share this case
    /// id.
    /// </summary>
    private readonly Guid _case = Guid.NewGuid();
    private HttpClient _http = null!;
    private Uri _provider = null!;

    public async Task InitializeAsync()
    {
        var port = Loopback.FreePort();
        var provider = ProviderStandIn.Create(port);
        await provider.StartAsync();
        _apps.Add(provider);
        _provider = new Uri($"http://127.0.0.1:{port}/v1/");
        // CredentialVersion 7 is the value the health test expects to see reported back.
        _http = await BackendAsync(new BackendOptions { ProviderEnabled = true, ProviderKey = "sk-test", CredentialVersion = 7 });
    }

    public async Task DisposeAsync()
    {
        foreach (var app in _apps) await app.DisposeAsync();
    }


    /// <summary>
    /// Overwrites ClientToken, Port and ProviderBase on the given options, so callers set only the
    /// options that differ; the app is registered for disposal before its client is returned.
    /// </summary>
    private async Task<HttpClient> BackendAsync(BackendOptions options)
    {
        options.ClientToken = Token;
        options.Port = Loopback.FreePort();
        options.ProviderBase = _provider;
        var app = VoiceBackend.Create(options);
        await app.StartAsync();
        _apps.Add(app);
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{options.Port}/") };
        http.DefaultRequestHeaders.Add("X-Jalmera-Client", Token);
        return http;
    }

    private async Task<Guid> SessionAsync(string language = "es")
    {
        var started = await _http.PostAsJsonAsync("sessions", new StartVoiceRequest(_case, language));
        return (await started.Content.ReadFromJsonAsync<StartVoiceResponse>())!.SessionId;
    }

    // Half a second of 16 kHz mono PCM16 speech (a ramp), or silence.
    private static byte[] Wav(bool silent = false)
    {
        // 44-byte WAV header plus 16,000 data bytes; at 16,000 Hz, mono, 16-bit the byte rate is
        // 32,000, so the data lasts 0.5 s.
        var wav = new byte[44 + 16000];
        "RIFF"u8.CopyTo(wav); BitConverter.TryWriteBytes(wav.AsSpan(4), wav.Length - 8); "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        BitConverter.TryWriteBytes(wav.AsSpan(16), 16); BitConverter.TryWriteBytes(wav.AsSpan(20), (short)1); BitConverter.TryWriteBytes(wav.AsSpan(22), (short)1);
        BitConverter.TryWriteBytes(wav.AsSpan(24), 16000); BitConverter.TryWriteBytes(wav.AsSpan(28), 32000);
        BitConverter.TryWriteBytes(wav.AsSpan(32), (short)2); BitConverter.TryWriteBytes(wav.AsSpan(34), (short)16);
        "data"u8.CopyTo(wav.AsSpan(36)); BitConverter.TryWriteBytes(wav.AsSpan(40), 16000);
        // Each data byte is the low byte of its index, so the samples are non-zero; the silent
        // variant keeps the zeros that drive the NoSpeech check.
        if (!silent) for (var i = 44; i < wav.Length; i++) wav[i] = (byte)i;
        return wav;
    }

    private Task<HttpResponseMessage> TurnAsync(Guid session, VoiceTurnRequest turn, bool stream = false)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"sessions/{session}/turns") { Content = JsonContent.Create(turn) };
        if (stream) request.Headers.Add("Accept", "application/x-ndjson");
        // ResponseHeadersRead returns as soon as headers arrive, so a streamed NDJSON body is
        // still read in full afterwards; the Accept header is what selects NDJSON.
        return _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    private async Task<VoiceTurnResponse> TurnReplyAsync(Guid session, string context)
    {
        var response = await TurnAsync(session, new VoiceTurnRequest(_case, Guid.NewGuid(), Wav(), context));
        return (await response.Content.ReadFromJsonAsync<VoiceTurnResponse>())!;
    }

    [Fact]
    public async Task HealthReportsTheProviderWithoutAToken()
    {
        // A fresh HttpClient sends no client-token header, proving that health needs none;
        // BuildVersion is copied from the answer, so only the other fields are compared.
        var health = await new HttpClient().GetFromJsonAsync<VoiceHealth>(new Uri(_http.BaseAddress!, "health"));
        Assert.Equal(new VoiceHealth(5, true, true, 7, null, 0, health!.BuildVersion), health);
    }

    [Fact]
    public async Task StartsUpToFourSessionsForAKnownLanguage()
    {
        // A language outside the known set is refused with 400 before any session is made.
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.PostAsJsonAsync("sessions", new StartVoiceRequest(_case, "fr"))).StatusCode);
        for (var i = 0; i < 4; i++) Assert.NotEqual(Guid.Empty, await SessionAsync());
        // The fifth session for the same backend gets 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await _http.PostAsJsonAsync("sessions", new StartVoiceRequest(_case, "es"))).StatusCode);
        // A backend built without ProviderEnabled refuses sessions with 503 and the error code
        // provider-disabled.
        var off = await BackendAsync(new BackendOptions { ProviderKey = "sk-test" });
        var refused = await off.PostAsJsonAsync("sessions", new StartVoiceRequest(_case, "es"));
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "provider-disabled"), (refused.StatusCode, (await refused.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.ToString()));
    }

    [Fact]
    public async Task AnswersAVoiceTurnWithTranscriptReplyAndSpeech()
    {
        var turn = await TurnReplyAsync(await SessionAsync(), "Freightliner Cascadia");
        // 0.5 s of speech yields the Spanish duration transcript; the reply is that transcript
        // prefixed with "Re: ".
        Assert.Equal(("Hablé durante 0.5 segundos.", "Re: Hablé durante 0.5 segundos.", false), (turn.Transcript, turn.Reply, turn.NeedsScreenshot));
        // Speech is 2,880 PCM bytes per reply character: the 31-character reply gives 89,280
        // bytes.
        Assert.Equal(turn.Reply.Length * 2880, turn.Pcm.Length);
        // An all-zero WAV with an empty context comes back as NoSpeech.
        var silent = await TurnAsync(await SessionAsync(), new VoiceTurnRequest(_case, Guid.NewGuid(), Wav(silent: true), ""));
        Assert.True((await silent.Content.ReadFromJsonAsync<VoiceTurnResponse>())!.NoSpeech);
    }

    [Fact]
    public async Task StreamsTheTurnAsNdjsonStagesMetadataAudioAndDone()
    {
        var response = await TurnAsync(await SessionAsync("en"), new VoiceTurnRequest(_case, Guid.NewGuid(), Wav(), "Kenworth T680"), stream: true);
        var events = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonSerializer.Deserialize<VoiceStreamEvent>(line, JsonSerializerOptions.Web)!).ToList();
        // Stage names and event types are taken in arrival order, skipping the audio chunks so
        // their count does not matter.
        var kinds = events.Select(e => e.Stage ?? e.Type).Where(kind => kind != "audio");
        Assert.Equal(["transcription", "response", "metadata", "speech", "done"], kinds);
        Assert.Equal("Re: I spoke for 0.5 seconds.", events[^1].Turn!.Reply);
        // The audio chunks together match the same size rule: 28 characters × 2,880 = 80,640
        // bytes.
        Assert.Equal(events[^1].Turn!.Reply.Length * 2880, events.Where(e => e.Type == "audio").Sum(e => e.Pcm!.Length));
    }

    /// <summary>
    /// Context that makes the first turn ask for a screenshot instead of answering.
    /// </summary>
    private const string AsksForScreen = "The technician may request a screenshot of the scanner.";

    [Fact]
    public async Task ContinuesATurnThatAskedForAScreenshot()
    {
        var session = await SessionAsync("en");
        var first = new VoiceTurnRequest(_case, Guid.NewGuid(), Wav(), AsksForScreen);
        var asked = (await (await TurnAsync(session, first)).Content.ReadFromJsonAsync<VoiceTurnResponse>())!;
        Assert.True(asked.NeedsScreenshot);
        Assert.StartsWith("May I view the selected screen", asked.Reply);
        // The continuation carries no audio, three image bytes and the first turn's id; its answer
        // reuses the first turn's transcript and counts one image.
        var next = await TurnAsync(session, new VoiceTurnRequest(_case, Guid.NewGuid(), [], AsksForScreen, [1, 2, 3], ContinueTurn: first.TurnId));
        var answer = (await next.Content.ReadFromJsonAsync<VoiceTurnResponse>())!;
        Assert.Equal(("Re: I spoke for 0.5 seconds. (with 1 image)", true), (answer.Reply, answer.UsedScreenshot));
    }

    [Fact]
    public async Task ACancelledTurnCanNoLongerBeContinuedOrSentAgain()
    {
        var session = await SessionAsync("en");
        var cancelled = new VoiceTurnRequest(_case, Guid.NewGuid(), Wav(), AsksForScreen);
        Assert.True((await (await TurnAsync(session, cancelled)).Content.ReadFromJsonAsync<VoiceTurnResponse>())!.NeedsScreenshot);
        // Cancelling the waiting turn returns 204; afterwards both continuing it and resending the
        // same turn are refused with 409.
        Assert.Equal(HttpStatusCode.NoContent, (await _http.PostAsync($"sessions/{session}/turns/{cancelled.TurnId}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await TurnAsync(session, new VoiceTurnRequest(_case, Guid.NewGuid(), [], AsksForScreen, [1], ContinueTurn: cancelled.TurnId))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await TurnAsync(session, cancelled)).StatusCode);
    }

    [Fact]
    public async Task RecordedExchangesFeedTheNextTurn()
    {
        var session = await SessionAsync("en");
        // With this context alone no screenshot is asked for; after the exchange below is
        // recorded, the same context leads to one, so recorded exchanges reach the next turn's
        // input.
        Assert.False((await TurnReplyAsync(session, "Volvo VNL")).NeedsScreenshot);
        var exchange = new RealtimeExchange(_case, Guid.NewGuid(), "Please request a screenshot", "Sure.", false);
        Assert.Equal(HttpStatusCode.NoContent, (await _http.PostAsJsonAsync($"sessions/{session}/exchanges", exchange)).StatusCode);
        Assert.True((await TurnReplyAsync(session, "Volvo VNL")).NeedsScreenshot);
    }

    [Fact]
    public async Task CreatesARealtimeClientSecret()
    {
        var response = await _http.PostAsJsonAsync($"sessions/{await SessionAsync()}/realtime", new RealtimeStartRequest(_case, "Mack Anthem"));
        var start = (await response.Content.ReadFromJsonAsync<RealtimeStartResponse>())!;
        // The secret must carry the ek_ prefix, name the realtime model and voice, and expire
        // about ten minutes from now.
        Assert.StartsWith("ek_", start.ClientSecret);
        Assert.Equal(("gpt-realtime", "cedar"), (start.Model, start.Voice));
        Assert.InRange(start.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(9), DateTimeOffset.UtcNow.AddMinutes(11));
    }

    [Theory]
    [InlineData(null, "function_call")]
    [InlineData("gpt-6-astra", "function_call")]
    [InlineData("gpt-9", "reasoning-model")]
    public async Task RunsAReasoningStepOnAnAllowedModel(string? model, string expected)
    {
        // A user request naming a search tool, with one function tool offered; the model field is
        // null, allowed or refused depending on the case.
        var body = new JsonObject
        {
            ["input"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = "Search the library for the NOx sensor pinout" }),
            ["tools"] = new JsonArray(new JsonObject { ["type"] = "function", ["name"] = "search_library" }),
            ["model"] = model,
        };
        var response = await _http.PostAsJsonAsync($"sessions/{await SessionAsync()}/reason", body);
        var answer = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        // Reads the first output item's type, or the error code when there is no output.
        Assert.Equal(expected, (answer["output"]?[0]?["type"] ?? answer["error"])!.ToString());
        // On allowed models the answer names the model used (the default when none was given) and
        // calls search_library.
        if (model != "gpt-9") Assert.Equal((model ?? "gpt-6.1-sol", "search_library"), (answer["model"]!.ToString(), answer["output"]![0]!["name"]!.ToString()));
    }

    [Theory]
    [InlineData("Cummins ISX EGR valve position sensor", HttpStatusCode.OK)]
    [InlineData("EGR fault on 1FUJGLDR12LM12345", (HttpStatusCode)422)]
    public async Task SearchesTheWebWithoutPrivateData(string query, HttpStatusCode expected)
    {
        // The second query contains a 17-character code, and the backend refuses it with 422 and
        // the error code private-data instead of searching.
        var response = await _http.PostAsJsonAsync($"sessions/{await SessionAsync()}/web-search", new { query });
        Assert.Equal(expected, response.StatusCode);
        var answer = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        if (expected == HttpStatusCode.OK)
            Assert.Equal(("https://example.com/search/" + Uri.EscapeDataString(query), 1), (answer["sources"]![0]!["url"]!.ToString(), (int)answer["web_search_calls"]!));
        else Assert.Equal("private-data", answer["error"]!.ToString());
    }

    [Fact]
    public async Task TakesUsageReportsAndDeletesSessions()
    {
        var session = await SessionAsync();
        var usage = new JsonObject { ["items"] = new JsonArray(new JsonObject { ["kind"] = "response", ["id"] = "resp_1", ["model"] = "gpt-realtime", ["usage"] = new JsonObject() }) };
        // A usage report with one item returns 204; a report with no items returns 400.
        Assert.Equal(HttpStatusCode.NoContent, (await _http.PostAsJsonAsync($"sessions/{session}/usage", usage)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.PostAsJsonAsync($"sessions/{session}/usage", new { items = Array.Empty<object>() })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _http.DeleteAsync($"sessions/{session}")).StatusCode);
        // Once the session is deleted, usage for it returns 410.
        Assert.Equal(HttpStatusCode.Gone, (await _http.PostAsJsonAsync($"sessions/{session}/usage", usage)).StatusCode);
    }

    [Fact]
    public void TheStartReportsAStoredKeyItCannotUse()
    {
        // A path in a fresh random temp folder, so the first read finds no file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "provider-key.dpapi");
        var missing = new BackendOptions();
        Program.ReadStoredKey(missing, path);
        // With no file, the start reports key-missing and leaves the credential version at 0.
        Assert.Equal(("key-missing", 0L), (missing.ConfigurationError, missing.CredentialVersion));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [1, 2, 3]);
        var unreadable = new BackendOptions();
        Program.ReadStoredKey(unreadable, path);
        // An undecryptable file gives key-unreadable, takes the file's last-write ticks as the
        // credential version and sets the key to an empty string.
        Assert.Equal(("key-unreadable", File.GetLastWriteTimeUtc(path).Ticks, ""), (unreadable.ConfigurationError, unreadable.CredentialVersion, unreadable.ProviderKey));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Theory]
    [InlineData(Token, "https://example.com", HttpStatusCode.Forbidden)]
    [InlineData("", null, HttpStatusCode.Unauthorized)]
    [InlineData("0123456789abcdef0123456789abcdef0X", null, HttpStatusCode.Unauthorized)]
    public async Task RefusesBrowsersAndWrongClientTokens(string token, string? origin, HttpStatusCode expected)
    {
        // A fresh HttpClient, so only this case's token and Origin are sent: the right token with
        // an Origin gives 403, while an empty or one-character-off token gives 401.
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_http.BaseAddress!, "sessions")) { Content = JsonContent.Create(new StartVoiceRequest(_case, "es")) };
        request.Headers.Add("X-Jalmera-Client", token);
        if (origin is not null) request.Headers.Add("Origin", origin);
        Assert.Equal(expected, (await new HttpClient().SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task RelayModeGoesThroughKirasRelayOnlyWhileAccessIsOpen()
    {
        var port = Loopback.FreePort();
        var kira = Jalmera.Stubs.Kira.Program.Create(port, _provider, testRoutes: true);
        await kira.StartAsync();
        _apps.Add(kira);
        var kiraHttp = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        var account = await (await kiraHttp.PostAsJsonAsync("test/accounts", new { email = "relay@taller.test", password = "secreto-1" })).Content.ReadFromJsonAsync<JsonObject>();
        var session = await (await kiraHttp.PostAsJsonAsync("auth/v1/token?grant_type=password", new { email = "relay@taller.test", password = "secreto-1" })).Content.ReadFromJsonAsync<JsonObject>();
        // The relay backend gets no ProviderKey; model calls go through the relay base instead.
        var relay = await BackendAsync(new BackendOptions { ProviderEnabled = true, RelayBase = new Uri(kiraHttp.BaseAddress!, "functions/v1/relay/"), CredentialVersion = 1 });

        var refused = await relay.PostAsJsonAsync("sessions", new StartVoiceRequest(_case, "es"));
        // Without an access token header, starting a session fails with 401 kira-session-required.
        Assert.Equal((HttpStatusCode.Unauthorized, "kira-session-required"), (refused.StatusCode, (await refused.Content.ReadFromJsonAsync<VoiceFailure>())!.Error));
        relay.DefaultRequestHeaders.Add("X-Kira-Access", session!["access_token"]!.GetValue<string>());
        var id = (await (await relay.PostAsJsonAsync("sessions", new StartVoiceRequest(_case, "es"))).Content.ReadFromJsonAsync<StartVoiceResponse>())!.SessionId;
        // Unpaid: KIRA refuses the model call, so no realtime secret comes back.
        var closed = await relay.PostAsJsonAsync($"sessions/{id}/realtime", new RealtimeStartRequest(_case, "Mack Anthem"));
        // While access is closed, the relay answers the model call with 403, which the backend
        // passes back as 502 with providerStatus 403.
        Assert.Equal((HttpStatusCode.BadGateway, 403), (closed.StatusCode, (await closed.Content.ReadFromJsonAsync<JsonObject>())!["providerStatus"]!.GetValue<int>()));

        // Opening access for the account's workshop lets the same session obtain a realtime secret
        // and report usage.
        await kiraHttp.PostAsJsonAsync($"test/access/{account!["workshop_id"]}", new { open = true });
        var granted = await relay.PostAsJsonAsync($"sessions/{id}/realtime", new RealtimeStartRequest(_case, "Mack Anthem"));
        Assert.True(granted.IsSuccessStatusCode, await granted.Content.ReadAsStringAsync());
        var usage = new JsonObject { ["items"] = new JsonArray(new JsonObject { ["kind"] = "response", ["id"] = "resp_1", ["model"] = "gpt-realtime", ["usage"] = new JsonObject() }) };
        Assert.Equal(HttpStatusCode.NoContent, (await relay.PostAsJsonAsync($"sessions/{id}/usage", usage)).StatusCode);
    }
}
