/*
 * Starts the ProviderStandIn app and the real voice backend on free loopback ports, the backend
 * forwarding to the provider, and drives a client BackendVoiceSession against both. The session's
 * HTTP calls pass through Calls, which records the status each backend route answered, and its
 * audio goes through TestAudio, whose microphone gives a tone then silence and whose speaker
 * counts played bytes. Each test awaits events for at most 20 seconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using Jalmera.Backend;
using Jalmera.Services;
using Jalmera.Stubs.Provider;
using Jalmera.Voice;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Jalmera.Tests.Voice;

/// <summary>
/// The client voice session against the real backend (VoiceBackend.Create) and the provider
/// stand-in, both on loopback; the microphone and the speaker are the test's own engine.
/// </summary>
public sealed class BackendVoiceSessionTests : IAsyncLifetime
{
    /// <summary>
    /// Set as the backend's ClientToken and returned by each session's token callback, so the two
    /// always match.
    /// </summary>
    private const string Token = "0123456789abcdef0123456789abcdef01";
    private readonly List<WebApplication> _apps = [];
    private readonly Calls _calls = new();
    private int _backendPort, _providerPort;

    public async Task InitializeAsync()
    {
        // The provider's port is taken first because the backend options name it in ProviderBase.
        _providerPort = Loopback.FreePort();
        _apps.Add(ProviderStandIn.Create(_providerPort));
        _backendPort = Loopback.FreePort();
        _apps.Add(VoiceBackend.Create(new BackendOptions
        {
            ClientToken = Token, Port = _backendPort, ProviderEnabled = true, ProviderKey = "sk-test",
            ProviderBase = new Uri($"http://127.0.0.1:{_providerPort}/v1/"),
        }));
        foreach (var app in _apps) await app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var app in _apps) await app.DisposeAsync();
    }


    /// <summary>
    /// Each session gets a new case id; DirectVoice follows the realtime flag, RealtimeAddress is
    /// the provider's realtime socket, and all sessions share the Calls handler.
    /// </summary>
    private BackendVoiceSession Session(TestAudio audio, bool realtime = true) => new(
        new Uri($"http://127.0.0.1:{_backendPort}/"), () => Token, audio, _calls)
    {
        CaseId = Guid.NewGuid(), DirectVoice = realtime,
        RealtimeAddress = new Uri($"ws://127.0.0.1:{_providerPort}/v1/realtime"),
    };

    /// <summary>
    /// A lost event fails the test with a timeout instead of hanging it.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>Starts the session, lets the microphone speak and ends the turn with Talk.</summary>
    private static async Task<Task<VoiceTurnResponse>> SpeakAsync(BackendVoiceSession session, TestAudio audio)
    {
        var completed = new TaskCompletionSource<VoiceTurnResponse>();
        // Subscribed before StartAsync so a turn that completes early is not missed.
        session.TurnCompleted += (turn, _) => completed.TrySetResult(turn);
        await session.StartAsync(CancellationToken.None);
        // Spoken completes once the microphone has sent all its speech, so Talk ends the turn
        // after the whole tone.
        await audio.Spoken.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await session.TalkAsync(CancellationToken.None);
        // Returned unawaited so the test can act while the reply is still under way.
        return completed.Task;
    }

    [Fact]
    public async Task RealtimeTurnPlaysTheReplyAndRecordsTheExchange()
    {
        var audio = new TestAudio(Speech(1.0));
        using var session = Session(audio);
        var completed = await SpeakAsync(session, audio);

        var turn = await Within(completed);
        // The stand-in transcribes how much audio was appended; it replies to the transcript.
        Assert.StartsWith("Hablé durante", turn.Transcript);
        Assert.Equal("Re: " + turn.Transcript, turn.Reply);
        // The stand-in speaks 60 ms a character: 2,880 bytes of 24 kHz PCM16 each.
        Assert.Equal(turn.Reply.Length * 2880, audio.PlayedBytes);
        // The route ending in /exchanges answers No Content once the turn's exchange is recorded.
        Assert.Equal(HttpStatusCode.NoContent, await Within(_calls.Status("/exchanges")));
        await session.CloseSessionAsync();
        Assert.Equal(VoiceState.Off, session.State);
    }

    [Fact]
    public async Task StoppingTheReplyKeepsOnlyWhatWasHeard()
    {
        var audio = new TestAudio(Speech(1.0));
        using var session = Session(audio);
        var completed = await SpeakAsync(session, audio);
        // Playing completes at the first chunk handed to the speaker; the 600 ms wait lets part of
        // the reply play before the interruption.
        await audio.Playing.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await Task.Delay(600);
        // Talk while Jalmera speaks is "stop speaking".
        await session.TalkAsync(CancellationToken.None);

        var turn = await Within(completed);
        // After the interruption the session listens again rather than turning off.
        Assert.Equal(VoiceState.Listening, session.State);
        Assert.NotEmpty(turn.Reply);
        // The kept reply is a strict prefix of the full one.
        Assert.StartsWith(turn.Reply, "Re: " + turn.Transcript);
        Assert.NotEqual("Re: " + turn.Transcript, turn.Reply);
        Assert.Equal(HttpStatusCode.NoContent, await Within(_calls.Status("/exchanges")));
        await session.CloseSessionAsync();
    }

    [Fact]
    public async Task TranscriptionTurnGoesThroughTheTurnsRoute()
    {
        var audio = new TestAudio(Speech(1.0));
        using var session = Session(audio, realtime: false);
        var completed = new TaskCompletionSource<VoiceTurnResponse>();
        session.TurnCompleted += (turn, _) => completed.TrySetResult(turn);
        await session.StartAsync(CancellationToken.None);

        // Without realtime no Talk is needed: RecordTurnAsync hands over the whole tone as a WAV
        // in one call.
        var turn = await Within(completed.Task);
        // One second of tone is 16,000 samples, 32,000 bytes, reported as 1.0 seconds.
        Assert.Equal("Hablé durante 1.0 segundos.", turn.Transcript);
        Assert.NotEmpty(turn.Reply);
        Assert.Equal(HttpStatusCode.OK, await Within(_calls.Status("/turns")));
        // The reply's speech is played as the backend streams it.
        Assert.True(audio.PlayedBytes > 0);
        await session.CloseSessionAsync();
        Assert.Equal(VoiceState.Off, session.State);
    }

    [Fact]
    public async Task RealtimeToolCallIsAnsweredThroughTheLibraryDelegate()
    {
        // The microphone has no speech, so its first frame is already silence and input comes only
        // from typed text.
        using var session = Session(new TestAudio([]));
        var (asked, spoken) = (new TaskCompletionSource<string>(), new TaskCompletionSource<string>());
        // The library search as MainWindow wires it behind search_library.
        session.SearchLibrary = (query, _) =>
        {
            asked.TrySetResult(query);
            return Task.FromResult("""{"status":"ok","results":[{"document":"Bendix AD-9","page":4}]}""");
        };
        session.ReplySpoken += said => spoken.TrySetResult(said);

        // The stand-in calls the tool the words name, with the words as its query.
        await session.SendTypedAsync("search library air dryer purge valve", CancellationToken.None);
        Assert.Equal("search library air dryer purge valve", await Within(asked.Task));
        Assert.Equal("""Tool results: {"status":"ok","results":[{"document":"Bendix AD-9","page":4}]}""", await Within(spoken.Task));
        await session.CloseSessionAsync();
    }

    [Fact]
    public async Task RecordTeachingReachesThePanelWithTheOwnersOwnWords()
    {
        using var session = Session(new TestAudio([]));
        var acted = new TaskCompletionSource<(string, string)>();
        // The view and crop delegates return failures; only the panel action is awaited.
        session.ViewTechnicalPanel = _ => Task.FromResult(PanelVision.Failure("nothing-shown", "No page."));
        session.CropTechnicalPanel = (_, _, _, _, _, _) => Task.FromResult(PanelVision.Failure("view-not-current", "No view."));
        session.PanelAction = (tool, arguments, _) =>
        {
            acted.TrySetResult((tool, arguments));
            return Task.FromResult("""{"status":"proposed"}""");
        };

        await session.SendTypedAsync("record teaching pin 12 carries the signal", CancellationToken.None);
        var (tool, arguments) = await Within(acted.Task);
        Assert.Equal("record_teaching", tool);
        // _owner_words in the tool arguments equals the typed text word for word.
        Assert.Equal("record teaching pin 12 carries the signal", System.Text.Json.Nodes.JsonNode.Parse(arguments)!["_owner_words"]!.GetValue<string>());
        await session.CloseSessionAsync();
    }

    [Fact]
    public async Task DiagnoseTechnicalReasonsThroughTheBackendAndSpeaksTheAnswer()
    {
        var audio = new TestAudio([]);
        using var session = Session(audio);
        // With technical reasoning on, the diagnose request goes to the backend's /reason route,
        // which is awaited below.
        session.TechnicalReasoning = true;
        session.SearchLibrary = (_, _) => Task.FromResult("""{"status":"no_results","results":[]}""");
        var (answer, spoken) = (new TaskCompletionSource<string>(), new TaskCompletionSource<string>());
        // VerifiedBeforeSpeaking gives the answer to be spoken and ReplySpoken what was said; the
        // spoken text must contain the answer.
        session.VerifiedBeforeSpeaking += (_, said) => answer.TrySetResult(said);
        session.ReplySpoken += said => spoken.TrySetResult(said);

        await session.SendTypedAsync("diagnose technical: no crank", CancellationToken.None);
        Assert.Equal(HttpStatusCode.OK, await Within(_calls.Status("/reason")));
        // The reasoning stand-in's answer is what the next realtime response speaks.
        var said = await Within(answer.Task);
        Assert.StartsWith("Re: ", said);
        Assert.Contains(said, await Within(spoken.Task));
        Assert.True(audio.PlayedBytes > 0);
        await session.CloseSessionAsync();
    }

    [Fact]
    public async Task MutePauseAndStopHoldTheMicrophone()
    {
        var audio = new TestAudio(Speech(0.2));
        using var session = Session(audio);
        await session.StartAsync(CancellationToken.None);
        await audio.Spoken.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await session.SetMicrophoneMutedAsync(true, CancellationToken.None);
        Assert.Equal(VoiceState.Muted, session.State);
        await session.SetMicrophoneMutedAsync(false, CancellationToken.None);
        Assert.Equal(VoiceState.Listening, session.State);
        await session.PauseConversationAsync();
        Assert.Equal(VoiceState.Paused, session.State);
        await session.ResumeConversationAsync();
        Assert.Equal(VoiceState.Listening, session.State);
        // Stopping capture ends the backend session with a DELETE, answered with No Content.
        await session.StopCaptureAsync();
        Assert.False(session.IsRunning);
        Assert.Equal(HttpStatusCode.NoContent, await Within(_calls.Status("DELETE")));
    }

    /// <summary>16 kHz PCM16 of a tone, the microphone's speech.</summary>
    private static byte[] Speech(double seconds)
    {
        // Samples are seconds times 16,000 at two bytes each: 1.0 s gives 32,000 bytes and 0.2 s
        // gives 6,400.
        var pcm = new byte[(int)(seconds * 16000) * 2];
        for (var n = 0; n < pcm.Length / 2; n++)
            BitConverter.TryWriteBytes(pcm.AsSpan(n * 2), (short)(6000 * Math.Sin(2 * Math.PI * 220 * n / 16000)));
        return pcm;
    }

    /// <summary>The backend calls the session makes (by last path segment, or DELETE), with the status each got.</summary>
    private sealed class Calls() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// One completion source per call key, created by whichever comes first, Status or the
        /// recorded call, so the test may ask before or after the call is made.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<HttpStatusCode>> _seen = new();

        public Task<HttpStatusCode> Status(string pathEnd) => _seen.GetOrAdd(pathEnd, _ => new()).Task;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The request still reaches the backend through HttpClientHandler; this handler only
            // notes the status.
            var response = await base.SendAsync(request, token);
            var path = request.RequestUri!.AbsolutePath;
            // The key is DELETE for any delete request, otherwise the path from its last slash, so
            // a path ending in /turns gives "/turns".
            var call = request.Method == HttpMethod.Delete ? "DELETE" : path[path.LastIndexOf('/')..];
            // TrySetResult keeps the first status; later calls to the same route leave it
            // unchanged.
            _seen.GetOrAdd(call, _ => new()).TrySetResult(response.StatusCode);
            return response;
        }
    }

    /// <summary>
    /// The test's audio device: its microphone gives the speech in 20 ms frames, then silence; its
    /// speaker keeps what it is given to play.
    /// </summary>
    private sealed class TestAudio(byte[] speech) : IAudioDeviceEngine
    {
        /// <summary>
        /// Updated with Interlocked because playback runs on its own task while the test reads the
        /// count.
        /// </summary>
        private int _played;
        public TaskCompletionSource Spoken { get; } = new();
        public TaskCompletionSource Playing { get; } = new();
        public int PlayedBytes => _played;

        public async IAsyncEnumerable<EchoAudioFrame> CaptureFramesAsync(int device, [EnumeratorCancellation] CancellationToken token)
        {
            // Frames are 640 bytes, 20 ms of 16 kHz PCM16; the loop has no end and stops only when
            // the consumer stops or the token cancels a delay.
            for (var at = 0; ; at += 640)
            {
                var voiced = at < speech.Length;
                if (!voiced) Spoken.TrySetResult();
                // Past the speech each frame is 640 zero bytes marked unvoiced; the last speech
                // frame is shorter when the speech is not a multiple of 640 bytes.
                yield return new EchoAudioFrame(voiced ? speech[at..Math.Min(speech.Length, at + 640)] : new byte[640], voiced, Stopwatch.GetTimestamp());
                // Speech frames come 1 ms apart, faster than real time, while silence keeps the 20
                // ms pace.
                await Task.Delay(voiced ? 1 : 20, token);
            }
        }

        public async Task PlayStreamAsync(IAsyncEnumerable<byte[]> chunks, int sampleRate, int device, Action<PlaybackFrame>? frame, CancellationToken token)
        {
            var position = 0L;
            await foreach (var chunk in chunks.WithCancellation(token))
            {
                // Played in real time: 48 bytes a millisecond at 24 kHz.
                Playing.TrySetResult();
                // A 2,880-byte chunk waits 60 ms, so a Talk can land while the reply is only
                // partly played.
                await Task.Delay(chunk.Length / 48, token);
                Interlocked.Add(ref _played, chunk.Length);
                // Position is in milliseconds and is reported with each playback frame.
                position += chunk.Length / 48;
                frame?.Invoke(new PlaybackFrame(true, [], 0, null, position));
            }
            frame?.Invoke(new PlaybackFrame(false, [], 0));
        }

        public Task PlayAsync(byte[] pcm, int sampleRate, int device, Action<PlaybackFrame>? frame, CancellationToken token)
        {
            // A whole buffer counts as played at once, with no pacing.
            Interlocked.Add(ref _played, pcm.Length);
            return Task.CompletedTask;
        }

        public async Task<byte[]> RecordTurnAsync(int device, CancellationToken token)
        {
            // Only the first call gets the speech, as a 16 kHz WAV; later calls wait until the
            // token is cancelled.
            if (Spoken.TrySetResult()) return WindowsAudio.Wav(speech, 16000);
            await Task.Delay(Timeout.Infinite, token);
            return [];
        }

        public void FinishTurn() { }
    }
}
