/*
 * Provides the control surface of the voice session: interrupting a response, pausing and
 * resuming, muting, stopping capture, closing and disposing, exposing owner tools, and speaking
 * progress lines while a realtime analysis runs. InterruptResponse bumps the revision, cancels the
 * turn token and optionally the capture token, stops playback, sets the next state and fires a
 * backend cancel whose fault is observed and discarded. StopCaptureAsync cancels the lifetime
 * token and waits for the run loop, and CloseSessionAsync runs it before deleting the server
 * session. ProgressAsync waits for each AnalysisProgressAfter offset and retries TrySpeakProgress,
 * which sends a response.create event while holding _rtGate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>
    /// Interrupt reasons outside the four known strings are traced as Other. The ready flag picks
    /// Ready over Listening, and stopCapture also drops the carry and cancels capture.
    /// </summary>
    private void InterruptResponse(bool ready, bool stopCapture, string reason, long? intervention = null)
    {
        Trace(VoiceTraceEvent.InterruptRequested, null, null, null,
            new VoiceTraceMetrics(
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, Revision, null,
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null),
            null, intervention);
        VoiceTraceReason traceReason = reason switch
        {
            "speech-start" => VoiceTraceReason.SpeechStart,
            "new-question" => VoiceTraceReason.NewQuestion,
            "manual-stop" => VoiceTraceReason.ManualStop,
            "pause" => VoiceTraceReason.Pause,
            _ => VoiceTraceReason.Other,
        };
        Trace(VoiceTraceEvent.ResponseInterrupted, null, traceReason, null, null, null, intervention);
        LastInterruption = reason;
        // The ids are read up front, so the cancel request at the end targets the turn that was
        // active when the interrupt began.
        Guid? session = _session;
        Guid? turnId = _turnId;
        if (stopCapture)
        {
            _carry = null;
        }
        else if (State == VoiceState.Responding && !_responseAudible)
        {
            byte[] answering = _answeringWav;
            if (answering != null)
            {
                _carry = answering;
                Trace(VoiceTraceEvent.CarryKept, null, null, null,
                    new VoiceTraceMetrics(
                        null, null, null, null, null, null, answering.Length, null,
                        null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null),
                    null, intervention);
            }
        }
        _ready = ready;
        // The revision is bumped before playback stops, so the empty PlaybackFrame sent below
        // already carries the new Revision value.
        Interlocked.Increment(ref _revision);
        if (stopCapture)
        {
            // The capture epoch is advanced before the capture token is cancelled, mirroring the
            // order used when muting.
            Interlocked.Increment(ref _captureEpoch);
            TryCancel(_capture);
        }
        TryCancel(_turn);
        _audio.StopPlayback();
        PlaybackChanged?.Invoke(new PlaybackFrame(false, Array.Empty<float>(), Revision, null, null));
        // Paused takes precedence. For example, ready=true while _paused stays Paused; otherwise
        // ready chooses Ready and the rest fall back to Listening.
        Change(_paused ? VoiceState.Paused : ready ? VoiceState.Ready : VoiceState.Listening);
        if (session is Guid sessionId && turnId is Guid turn)
        {
            _cancellation = CancelTurnAsync(sessionId, turn, Interlocked.Read(ref _traceTurn));
            // CancelTurnAsync rethrows on failure. Reading t.Exception in a fault-only
            // continuation marks that exception observed, so it does not surface as an unobserved
            // task exception.
            _cancellation.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// A null source is a no-op, and a source that was already disposed is ignored rather than
    /// throwing.
    /// </summary>
    private static void TryCancel(CancellationTokenSource source)
    {
        try
        {
            source?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Returns at once when the session is not running. In realtime mode it cancels realtime
    /// capture and starts StopResponseAsync, then forces the Paused state before handing back the
    /// pending task.
    /// </summary>
    public Task PauseConversationAsync()
    {
        if (!IsRunning)
        {
            return Task.CompletedTask;
        }
        Trace(VoiceTraceEvent.PauseRequested, null, null, null, null, null, null);
        _paused = true;
        if (_rtActive)
        {
            TryCancel(_rtCapture);
            Task stopping = StopResponseAsync();
            Change(VoiceState.Paused);
            return stopping;
        }
        return StopResponseAsync();
    }

    /// <summary>
    /// Only acts while paused. It clears both the paused and ready flags and returns to Muted when
    /// the microphone is muted, otherwise to Listening.
    /// </summary>
    public Task ResumeConversationAsync()
    {
        if (!IsRunning || !_paused)
        {
            return Task.CompletedTask;
        }
        Trace(VoiceTraceEvent.ResumeRequested, null, null, null, null, null, null);
        _paused = _ready = false;
        Change(_muted ? VoiceState.Muted : VoiceState.Listening);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The request is bounded by a 4-second timeout. An HTTP failure or timeout is traced, wrapped
    /// as LastError with the message voice-cancel, announced through Changed and rethrown.
    /// </summary>
    private async Task CancelTurnAsync(Guid session, Guid turn, long traceTurn)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(4));
        try
        {
            using HttpRequestMessage request = Request(HttpMethod.Post, $"sessions/{session}/turns/{turn}/cancel");
            using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token);
            response.EnsureSuccessStatusCode();
            Trace(VoiceTraceEvent.TurnCancelled, traceTurn, null, null, null, turn, null);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
        {
            Trace(VoiceTraceEvent.TurnCancelFailed, traceTurn, null, null, null, turn, null);
            LastError = new InvalidOperationException("voice-cancel", ex);
            Changed?.Invoke();
            throw LastError;
        }
    }

    /// <summary>
    /// The realtime path is handed off entirely. Unmuting here only sets the flag and raises
    /// Changed; it does not restart listening itself.
    /// </summary>
    public async Task SetMicrophoneMutedAsync(bool muted, CancellationToken cancellationToken)
    {
        if (_rtActive)
        {
            await SetRealtimeMutedAsync(muted);
            return;
        }
        Trace(muted ? VoiceTraceEvent.MuteRequested : VoiceTraceEvent.UnmuteRequested, null, null, null, null, null, null);
        _muted = muted;
        if (muted)
        {
            _carry = null;
            Interlocked.Increment(ref _captureEpoch);
            TryCancel(_capture);
            // The pending recording is awaited so capture has actually ended before listening
            // stops. Its cancellation is the expected outcome and is swallowed.
            Task<byte[]> recording = _recording;
            if (recording != null)
            {
                try
                {
                    await recording;
                }
                catch (OperationCanceledException)
                {
                }
            }
            // The flag is checked again because an unmute may have arrived while the recording was
            // awaited.
            if (_muted)
            {
                await _audio.StopListeningAsync();
            }
            // Only a Listening state turns into Muted, with its turn cancelled. Responding or
            // Paused states are left as they are.
            if (State == VoiceState.Listening)
            {
                TryCancel(_turn);
                Change(VoiceState.Muted);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Generation and revision are bumped and the lifetime token is cancelled before waiting on
    /// _run, so the run loop sees the stop. Any exception from _run propagates to the caller.
    /// </summary>
    public async Task StopCaptureAsync()
    {
        Trace(VoiceTraceEvent.VoiceOffRequested, null, null, null, null, null, null);
        _carry = null;
        Interlocked.Increment(ref _generation);
        Interlocked.Increment(ref _revision);
        _lifetime?.Cancel();
        _audio.StopPlayback();
        if (_run != null)
        {
            await _run;
        }
    }

    /// <summary>
    /// Capture is stopped before the server session is deleted, and the flags are reset only after
    /// both finish.
    /// </summary>
    public async Task CloseSessionAsync()
    {
        await StopCaptureAsync();
        await DeleteSessionAsync();
        _paused = _ready = false;
        Change(VoiceState.Off);
    }

    public Task ReleaseMicrophoneAsync()
    {
        return StopCaptureAsync();
    }

    /// <summary>
    /// _session is cleared before the request, so a repeated call finds no id and returns. Network
    /// failures and the 3-second timeout are ignored, and the response status is not checked.
    /// </summary>
    private async Task DeleteSessionAsync()
    {
        Guid? session = _session;
        _session = null;
        if (!session.HasValue)
        {
            return;
        }
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
        try
        {
            using HttpRequestMessage request = Request(HttpMethod.Delete, $"sessions/{session}");
            using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException)
        {
        }
    }

    /// <summary>
    /// Cancels the lifetime token before disposing the HTTP client and the token sources.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Increment(ref _generation);
        _lifetime?.Cancel();
        _http.Dispose();
        _lifetime?.Dispose();
        _timeline?.Dispose();
    }

    public Func<string, string, string, CancellationToken, Task<string>> OwnerCommand { get; set; }

    public Func<bool> OwnerActive { get; set; }

    public Func<CancellationToken, Task<string>> OwnerStatus { get; set; }

    /// <summary>
    /// The status tool is offered whenever OwnerStatus is set. Command tools are offered only when
    /// OwnerCommand is set and OwnerActive returns true; a null OwnerActive counts as inactive.
    /// </summary>
    private object[] OwnerToolsNow()
    {
        object[] status = OwnerStatus != null ? [OwnerStatusTool] : [];
        object[] commands = OwnerCommand == null || !(OwnerActive?.Invoke() ?? false) ? [] : OwnerTools;
        return [.. status, .. commands];
    }

    /// <summary>
    /// Every handled outcome comes back as a JSON string for the model. An
    /// OperationCanceledException raised because stop was cancelled is not caught and propagates.
    /// </summary>
    private async Task<string> RunOwnerToolAsync(string tool, string arguments, Turn turn, CancellationToken stop)
    {
        if (tool == "owner_status")
        {
            Func<CancellationToken, Task<string>> status = OwnerStatus;
            if (status == null)
            {
                return "{\"status\":\"unavailable\",\"message\":\"Owner mode is not available on this computer.\"}";
            }
            try
            {
                // A status call that takes longer than LibraryTimeout yields the unknown-state
                // JSON rather than an error.
                return await status(stop).WaitAsync(LibraryTimeout, stop);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException && !stop.IsCancellationRequested)
            {
                return "{\"status\":\"unknown\",\"message\":\"KIRA did not answer in time: the owner state is unknown now; do not say it is active or inactive.\"}";
            }
        }
        Func<string, string, string, CancellationToken, Task<string>> command = OwnerCommand;
        if (command == null || OwnerActive?.Invoke() != true)
        {
            return "{\"status\":\"owner-session-closed\",\"message\":\"Owner mode is not open in Jalmera: the owner must enter their owner password in Jalmera first.\"}";
        }
        // The turn's words are fetched before the command and passed as its third argument.
        string words = await TurnWordsAsync(turn, stop);
        try
        {
            // Commands get twice LibraryTimeout. A timeout reports an unknown outcome, while
            // transport, I/O, state or JSON failures report an error.
            return await command(tool, arguments, words, stop).WaitAsync(LibraryTimeout * 2, stop);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException && !stop.IsCancellationRequested)
        {
            return "{\"status\":\"unknown\",\"message\":\"KIRA did not answer in time: the order may or may not have been received. Ask for its state with owner_orders; never say it is done.\"}";
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is InvalidOperationException || ex is JsonException)
        {
            return "{\"status\":\"error\",\"message\":\"The owner command failed before KIRA confirmed anything.\"}";
        }
    }

    /// <summary>
    /// Offsets measured from the start of ProgressAsync at which a progress line is attempted. By
    /// default these are 8 and 30 seconds.
    /// </summary>
    public TimeSpan[] AnalysisProgressAfter { get; set; } = new[] { TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Any language starting with "en", case-insensitively, gets English and everything else gets
    /// Spanish. A tool outside these groups, including null, yields null, and TrySpeakProgress
    /// treats that as "not yet".
    /// </summary>
    public static string ProgressLine(string tool, string language)
    {
        bool english = language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        return tool switch
        {
            "kira_consult" or "kira_connector" or "kira_procedure_next"
                => english ? "I'm checking what's recorded in this case." : "Estoy revisando lo registrado en este caso.",
            "search_library" or "kira_knowledge" or "read_library_page" or "kira_facts"
                => english ? "I'm checking the KIRA library." : "Estoy revisando la biblioteca de KIRA.",
            "open_technical_panel" or "view_technical_panel" or "zoom_technical_panel" or "view_technical_panel_crop"
                or "trace_technical_panel" or "locate_connector_cavity" or "read_diagram_structure" or "annotate_technical_panel"
                => english ? "I'm going through the document." : "Estoy revisando el documento.",
            "search_web"
                => english ? "I'm searching the internet." : "Estoy buscando en internet.",
            "view_case_photo_crop" or "list_case_photos" or "view_case_photo"
                => english ? "I'm looking at the case photos." : "Estoy revisando las fotos del caso.",
            _ => null,
        };
    }

    /// <summary>
    /// Picks the first entry of the preferred order that appears among the used tools. For example,
    /// {kira_consult, search_web} gives search_web. When nothing matches, the previous Activity is
    /// left unchanged.
    /// </summary>
    private static void NoteActivity(Analysis analysis, IEnumerable<string> tools)
    {
        string[] preferred =
        {
            "search_web", "view_case_photo", "view_case_photo_crop", "list_case_photos", "open_technical_panel",
            "view_technical_panel", "view_technical_panel_crop", "trace_technical_panel", "locate_connector_cavity",
            "read_diagram_structure", "annotate_technical_panel", "zoom_technical_panel", "read_library_page",
            "search_library", "kira_consult",
        };
        HashSet<string> used = tools.ToHashSet();
        string activity = preferred.FirstOrDefault(used.Contains);
        if (activity != null)
        {
            analysis.Activity = activity;
        }
    }

    private async Task ProgressAsync(Analysis analysis)
    {
        Stopwatch clock = Stopwatch.StartNew();
        foreach (TimeSpan after in AnalysisProgressAfter)
        {
            // The wait is measured against the overall clock, so a slow earlier step shortens the
            // next wait. For example, if the first line finished at 12 s, the 30 s step waits 18
            // s, and a negative wait skips the delay.
            TimeSpan wait = after - clock.Elapsed;
            try
            {
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, analysis.Stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Up to six attempts one second apart. A null result retries, false ends all progress
            // for this analysis, and true moves on to the next offset.
            for (int tries = 0; tries < 6; tries++)
            {
                bool? spoken = TrySpeakProgress(analysis);
                if (spoken is bool said)
                {
                    if (!said)
                    {
                        return;
                    }
                    break;
                }
                try
                {
                    await Task.Delay(1000, analysis.Stop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the analysis or turn is no longer current, null when the session is busy
    /// or there is no line yet, and true when a line was sent or had already been said.
    /// </summary>
    private bool? TrySpeakProgress(Analysis analysis)
    {
        long response;
        lock (_rtGate)
        {
            if (!ReferenceEquals(_rtAnalysis, analysis) || analysis.Ended || analysis.Result != null
                || analysis.Delivering != 0 || analysis.Detached || _rtStopped)
            {
                return false;
            }
            if (_rtNextTurn != null || !ReferenceEquals(_rtTurn, analysis.Turn))
            {
                return false;
            }
            if (_paused || _rtCreateWanted || _rtResponseActive || _rtResponseCreating
                || _rtPlayback is { IsCompleted: false } || _rtServerSpeechOpen)
            {
                return null;
            }
            string line = ProgressLine(analysis.Activity, Language);
            if (line == null)
            {
                return null;
            }
            // A line already spoken for this analysis is not repeated, and reporting true lets
            // ProgressAsync move to the next offset.
            if (analysis.ProgressSaid.Contains(line))
            {
                return true;
            }
            analysis.ProgressSaid.Add(line);
            // The response is reserved while still holding the lock. _rtProgressResponse records
            // its sequence number so ProgressKeepsTurn can recognise it later.
            _rtResponseCreating = true;
            _rtPlayback = null;
            _rtPausedPlayback = 0;
            NewResponseState();
            response = ++_rtResponseSeq;
            _rtResponseText[response] = new StringBuilder();
            _rtProgressResponse = response;
            string sayExactly = Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "Say exactly: " : "Di exactamente: ";
            // With conversation set to none, audio-only output and tool_choice none, the Realtime
            // API speaks this line outside the conversation and cannot call tools from it.
            Send(new
            {
                type = "response.create",
                response = new
                {
                    conversation = "none",
                    metadata = new { purpose = "progress" },
                    output_modalities = new[] { "audio" },
                    tool_choice = "none",
                    instructions = SpeakExactly(Language) + "\n\n" + line,
                    input = new object[]
                    {
                        new
                        {
                            type = "message",
                            role = "user",
                            content = new[] { new { type = "input_text", text = sayExactly + line } },
                        },
                    },
                },
            });
        }
        // Tracing and the state change happen after the lock is released.
        AnalysisTrace(VoiceTraceEvent.AnalysisProgress, analysis, VoiceTraceReason.Tool,
            new VoiceTraceMetrics(
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, response, null, null, null, null, null, null,
                null, analysis.Activity, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null),
            null);
        RtTrace(VoiceTraceEvent.ResponseCreateSent, null, null, VoiceTraceReason.Tool,
            new VoiceTraceMetrics(
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, response, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null));
        ProcessingStage = "response";
        LastFirstAudioMilliseconds = null;
        _firstAudioClock.Restart();
        Change(VoiceState.Responding);
        return true;
    }

    /// <summary>
    /// True only when the latest response is the progress line and the active analysis, neither
    /// ended nor detached, belongs to the same turn.
    /// </summary>
    private bool ProgressKeepsTurn(Turn turn)
    {
        if (_rtProgressResponse != 0 && _rtProgressResponse == _rtResponseSeq)
        {
            Analysis analysis = _rtAnalysis;
            if (analysis != null && !analysis.Ended && !analysis.Detached)
            {
                return ReferenceEquals(analysis.Turn, turn);
            }
        }
        return false;
    }

    public bool DirectVoice { get; set; }

    /// <summary>
    /// Defaults to a WebSocket transport; a different factory can be supplied in its place.
    /// </summary>
    public Func<IRealtimeTransport> RealtimeTransportFactory { get; set; } = () => new WebSocketRealtimeTransport();

    public Uri RealtimeAddress { get; set; } = new Uri("wss://api.openai.com/v1/realtime");

    public TimeSpan EchoTail { get; set; } = TimeSpan.FromMilliseconds(300);

    public TimeSpan EchoWindow { get; set; } = TimeSpan.FromMilliseconds(400);

    public bool VoiceBargeIn { get; set; } = true;

    public bool LocalBargeIn { get; set; }

    public TimeSpan BargePreRoll { get; set; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan StuckTurnQuiet { get; set; } = TimeSpan.FromMilliseconds(2500);

    public TimeSpan EchoGuard { get; set; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan BackchannelWindow { get; set; } = TimeSpan.FromMilliseconds(450);

    public TimeSpan AfterPlayback { get; set; } = TimeSpan.FromMilliseconds(800);

    public TimeSpan Warmup { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Converts the TimeSpan into Stopwatch ticks. For example, 800 ms at a Frequency of 10,000,000
    /// gives 8,000,000 ticks.
    /// </summary>
    private long AfterPlaybackTicks => (long)(AfterPlayback.TotalSeconds * Stopwatch.Frequency);

    /// <summary>
    /// Same conversion for Warmup: 3 s at a Frequency of 10,000,000 gives 30,000,000 ticks.
    /// </summary>
    private long WarmupTicks => (long)(Warmup.TotalSeconds * Stopwatch.Frequency);

    public bool ReuseScreenshot { get; private set; }
}
