/*
 * Starts and configures a voice session against an HTTP backend. It checks the backend address,
 * probes a health endpoint, creates a remote session and then launches one of two run loops chosen
 * by DirectVoice. Realtime items and the case id are read and written under _rtGate. A generation
 * number captured at start lets StartAsync give up when _generation changes while it awaits.
 * Helper methods poll realtime transcripts in 100 ms steps, read document references from JSON
 * results, splice WAV clips and write trace events tagged with the current session and turn.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : Jalmera.Services.IVoiceSession, IDisposable
{
    // Completion events can arrive before later speech has finished transcribing.
    async Task<List<string>?> TakeAddedAsync(Analysis a, CancellationToken stop)
    {
        // Each pass rechecks the items. The loop returns once nothing is pending, or on the pass
        // where i reaches 30, after about 3 s of waits. Items still transcribing at that point
        // stay unconsumed for a later call.
        for (int i = 0; ; i++)
        {
            var finished = new List<(string Id, string Text)>();
            bool waiting = false;
            lock (_rtGate)
            {
                foreach (var id in a.Added)
                {
                    // Ids that are already consumed, unknown or rejected are skipped without being
                    // marked.
                    if (a.Consumed.Contains(id) || !_rtItems.TryGetValue(id, out var u) || u.Rejected)
                        continue;
                    if (!u.TranscriptDone) { waiting = true; continue; }
                    // A blank transcript is marked consumed at once, so it is not rechecked, but
                    // it adds no text.
                    if (string.IsNullOrWhiteSpace(u.Transcript)) a.Consumed.Add(id);
                    else finished.Add((id, u.Transcript.Trim()));
                }
                // Finished items are marked consumed only when the method returns, so a pass that
                // keeps waiting loses nothing. If every added id was skipped, the result is an
                // empty list.
                if (!waiting || i >= 30)
                {
                    foreach (var f in finished) a.Consumed.Add(f.Id);
                    return finished.Select(f => f.Text).ToList();
                }
            }
            // Cancelling stop ends the wait by throwing from Task.Delay.
            await Task.Delay(100, stop);
        }
    }
    bool HasUnseenWords(Analysis a)
    {
        // True when some added item is unconsumed and not rejected, whether or not its transcript
        // has finished.
        lock (_rtGate)
            return a.Added.Any(id => !a.Consumed.Contains(id) && _rtItems.TryGetValue(id, out var u) && !u.Rejected);
    }
    // Wait for the committed prefix separately from speech added while it finishes.
    async Task<string?> InitialWordsAsync(Analysis a, CancellationToken stop)
    {
        // After 30 passes with initial items still transcribing, the method returns an empty
        // string rather than partial text.
        for (int i = 0; i < 30; i++)
        {
            lock (_rtGate)
            {
                // Only ids that exist, are Real and are not rejected count, so missing ids drop
                // out instead of blocking. The texts are joined with single spaces and blanks are
                // skipped: "a" and "b" give "a b".
                var items = a.Initial.Select(id => _rtItems.TryGetValue(id, out var u) ? u : null)
                    .Where(u => u is { Real: true, Rejected: false }).ToArray();
                if (!items.Any(u => !u!.TranscriptDone))
                    return string.Join(" ", items.Select(u => u!.Transcript).Where(t => !string.IsNullOrWhiteSpace(t))).Trim();
            }
            await Task.Delay(100, stop);
        }
        return "";
    }
    /// <summary>
    /// When the root has a non-empty results array, only its first entry is read. Malformed JSON or
    /// a non-object root yields three nulls.
    /// </summary>
    public static (string? Slug, int? Page, string? View) DocumentOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, null, null);
            if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0)
                root = results[0];
            // Only a JSON number that fits Int32 is kept: "page": 3 gives 3, and "page": "3" gives
            // null.
            int? page = root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var number) ? number : null;
            static string? Text(string name, ref JsonElement item) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // A non-empty document_number wins, and an empty one falls through to document, then
            // title. The choice, possibly null, is passed to VoiceTimeline.Slug.
            var title = Text("document_number", ref root) is { Length: > 0 } documentNumber ? documentNumber : Text("document", ref root) ?? Text("title", ref root);
            return (VoiceTimeline.Slug(title), page, Text("view_id", ref root));
        }
        catch (JsonException) { return (null, null, null); }
    }
    public bool Paused => _paused;
    public long Revision => Interlocked.Read(ref _revision);
    public bool IsAnswering => State is VoiceState.Responding or VoiceState.Speaking or VoiceState.AwaitingVisual;
    public Guid? CaseId
    {
        get => _caseId;
        set
        {
            lock (_rtGate)
            {
                // Setting a different case cancels screenshot work under the same lock that guards
                // realtime state. Setting the same value leaves that work running.
                if (_caseId != value) CancelScreenshots();
                _caseId = value;
            }
        }
    }
    public string Language { get; set; } = "es";
    public int InputDevice { get; set; } = -1;
    public int OutputDevice { get; set; } = -1;
    public int SilenceMilliseconds { get; set; } = 2500;
    public bool ManualFinish { get; set; }
    public Func<(string Summary, byte[]? Screen, VoicePhoto? Photo)> Context { get; set; } = () => ("", null, null);
    public Func<CancellationToken, Task<bool>> RequestScreenshot { get; set; } = _ => Task.FromResult(false);
    public Action<CancellationToken, bool> FinishScreenshotPermission { get; set; } = (_, _) => { };
    public Func<Jalmera.Services.ScreenshotContext>? ScreenshotContext { get; set; }
    public Func<Jalmera.Services.ScreenCaptureReference, bool> CanCropScreenshot { get; set; } = _ => false;
    Jalmera.Services.ScreenshotContext ReadScreenshotContext()
    {
        var session = _session;
        // A supplied ScreenshotContext delegate takes precedence, and its Session is replaced with
        // the current _session. Otherwise the context is built from Context, with null in the
        // fourth field.
        if (ScreenshotContext is { } read) return read() with { Session = session };
        var (summary, screen, photo) = Context();
        return new Jalmera.Services.ScreenshotContext(summary, screen, photo, null, session);
    }
    public Func<Jalmera.Services.ScreenCaptureReference, Jalmera.Services.ScreenCropRequest, CancellationToken, Task<Jalmera.Services.ScreenCropResult>>
        CropScreenshot { get; set; } = (_, _, _) => Task.FromResult(new Jalmera.Services.ScreenCropResult("not-authorized", null));
    public Func<CancellationToken, Task>? EnsureBackend { get; set; }
    public bool IsConfigured { get; private set; }
    public double OutputVolume { get; private set; } = 1;
    public void SetOutputVolume(double level)
    {
        // NaN or infinity resets to full volume, and finite values are clamped: 1.7 gives 1, and
        // -0.2 gives 0.
        OutputVolume = double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 1;
        _audio.SetOutputVolume(OutputVolume);
    }
    public bool Muted => _muted;
    /// <summary>A session loop has been started and has not finished yet.</summary>
    public bool IsRunning => _run is { IsCompleted: false };
    public VoiceState State { get; private set; }
    public Exception? LastError { get; private set; }
    public string? ProcessingStage { get; private set; }
    public long? LastFirstAudioMilliseconds { get; private set; }
    public string? LastInterruption { get; private set; }
    public event Action? Changed;
    public event Action<VoiceTurnResponse, long>? TurnCompleted;
    public event Action<Jalmera.Services.PlaybackFrame>? PlaybackChanged;
    // Require HTTPS; allow plain HTTP only on loopback.
    public BackendVoiceSession(Uri address, Func<string> token, IAudioDeviceEngine? audio = null, HttpMessageHandler? handler = null,
        VoiceTimeline? timeline = null)
    {
        // Any user info in the URI is refused, even on an HTTPS address.
        if (!string.IsNullOrEmpty(address.UserInfo) || (address.Scheme != "https" && (address.Scheme != "http" || !address.IsLoopback)))
            throw new ArgumentException("HTTPS or loopback required.");
        // The default handler does not follow redirects, and the 95 s timeout applies to every
        // request on this client.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = address, Timeout = TimeSpan.FromSeconds(95) };
        _token = token; _audio = audio ?? new WindowsAudio(); _timeline = timeline;
        _audio.ConfigureDiagnostics(Trace);
    }
    void Trace(VoiceTraceEvent kind, long? turn = null, VoiceTraceReason? reason = null, VoiceTraceStage? stage = null,
        VoiceTraceMetrics? metrics = null, Guid? response = null, long? relatedTurn = null)
    {
        // Without an explicit turn, the current trace turn is used, or none when it is zero or
        // less. The response id defaults to _turnId.
        var trace = Interlocked.Read(ref _traceTurn);
        _timeline?.Write(kind, turn ?? (trace > 0 ? trace : null), State, reason, stage, metrics,
            _traceSession, response ?? _turnId, relatedTurn);
    }
    void Change(VoiceState state)
    {
        // _responseAudible is set on entering Responding or Speaking, and it is never cleared
        // here.
        if (state is VoiceState.Responding or VoiceState.Speaking) _responseAudible = true;
        State = state;
        Trace(VoiceTraceEvent.StateChanged);
        Changed?.Invoke();
    }
    public static byte[] JoinWav(byte[] earlier, byte[] later)
    {
        const int MaxPcm = 1899956;
        // A clip of 44 bytes or fewer is treated as header only, so the other clip is returned
        // unchanged.
        if (earlier.Length <= 44) return later;
        if (later.Length <= 44) return earlier;
        // Keep at most MaxPcm bytes of PCM, taken from the end of the later clip first; masking with
        // ~1 keeps both slices on whole 16-bit samples.
        int tail = Math.Min(later.Length - 44, MaxPcm) & ~1;
        // The earlier clip fills only the room the later clip leaves. Example: with 100 PCM bytes
        // in later and 50 in earlier, tail is 100 and head is 50. The result holds 150 bytes: the
        // last 50 of earlier, then the last 100 of later, wrapped at 16000.
        int head = Math.Clamp(MaxPcm - tail, 0, earlier.Length - 44) & ~1;
        byte[] pcm = new byte[head + tail];
        Buffer.BlockCopy(earlier, earlier.Length - head, pcm, 0, head);
        Buffer.BlockCopy(later, later.Length - tail, pcm, head, tail);
        return WindowsAudio.Wav(pcm, 16000);
    }
    public async Task<bool> ProbeAsync(CancellationToken cancellationToken)
    {
        Change(VoiceState.Checking); LastError = null;
        try
        {
            // Start the backend host on demand.
            if (EnsureBackend != null) await EnsureBackend(cancellationToken);
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The health check is capped at 5 s, whatever the caller's token allows.
            probe.CancelAfter(TimeSpan.FromSeconds(5));
            var health = await _http.GetFromJsonAsync<VoiceHealth>("health", probe.Token);
            // A result of protocol 5 with a provider flag false and no ConfigurationError still
            // reaches Ready, yet returns false.
            IsConfigured = health is { Protocol: 5, ProviderEnabled: true, ProviderConfigured: true };
            if (health?.Protocol != 5) LastError = new InvalidOperationException("voice-backend-update");
            else if (health.ConfigurationError is string e) LastError = new InvalidOperationException(e);
            Change(LastError is null ? VoiceState.Ready : VoiceState.Error); return IsConfigured;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or IOException or
            UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { IsConfigured = false; LastError = ex; Change(VoiceState.Error); return false; }
    }
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The flag makes a second, overlapping StartAsync return at once, and the finally block
        // resets it.
        if (Interlocked.Exchange(ref _starting, 1) != 0) return;
        var generation = _generation;
        try
        {
            if (IsRunning) return;
            // A completed previous loop is awaited so that its exception surfaces before a new
            // loop begins.
            if (_run is { } previous) await previous;
            var caseId = CaseId ?? throw new InvalidOperationException("case-required");
            if (!await ProbeAsync(cancellationToken))
                throw LastError is InvalidOperationException error ? new InvalidOperationException(error.Message) : new InvalidOperationException("voice-unconfigured");
            if (generation != _generation) return;
            using var request = Request(HttpMethod.Post, "sessions");
            request.Content = JsonContent.Create(new StartVoiceRequest(caseId, Language));
            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                Trace(VoiceTraceEvent.BackendFailure,
                    metrics: new VoiceTraceMetrics(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                        (int)response.StatusCode));
                // An Unauthorized body containing that marker becomes its own error. Other
                // failures surface through EnsureSuccessStatusCode.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
                    (await response.Content.ReadAsStringAsync(cancellationToken)).Contains("kira-session-required"))
                    throw new InvalidOperationException("kira-session-required");
            }
            response.EnsureSuccessStatusCode();
            var start = await response.Content.ReadFromJsonAsync<StartVoiceResponse>(cancellationToken)
                ?? throw new InvalidOperationException("voice-protocol");
            if (start.SessionId == Guid.Empty) throw new InvalidOperationException("voice-protocol");
            _lifetime?.Dispose(); _session = start.SessionId; _traceSession = start.SessionId;
            // If the generation changed after the remote session was created, that session is
            // deleted instead of being run.
            if (generation != _generation) { await DeleteSessionAsync(); return; }
            _muted = _paused = _ready = false; _carry = null;
            // _lifetime is linked to the caller's token, so cancelling that token also stops the
            // run loop.
            _cancellation = Task.CompletedTask; _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Trace(VoiceTraceEvent.VoiceStart);
            _audio.ConfigureListening(SilenceMilliseconds, ManualFinish);
            _audio.ConfigureOutput(OutputDevice);
            _run = DirectVoice ? RunRealtimeAsync(caseId, _lifetime.Token) : ExecuteAsync(caseId, _lifetime.Token);
        }
        finally { Interlocked.Exchange(ref _starting, 0); }
    }
    /// <summary>
    /// The token delegate is called on every request, so a changed token applies to the next call.
    /// </summary>
    HttpRequestMessage Request(HttpMethod method, string path) => new(method, path)
    { Headers = { { "X-Jalmera-Client", _token() } } };
}
