/*
 * Reacts to the realtime voice backend's server events and makes the client-side decisions around
 * them: turning a finished turn into text, greeting the user, pausing and barging in on playback
 * locally, forcing a stalled speech turn closed, and routing each incoming JSON event by its
 * "type". Shared session state in the _rt fields is read and changed under _rtGate, while tracing,
 * audio playback and most sends run after the lock is released. Outgoing messages are serialized
 * and queued on _rtOut by Send. Later events touch reply text, guard text or tool calls only when
 * their response_id equals _rtResponseId and that response has not been cancelled.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Jalmera.Services;

#nullable enable

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>
    /// Polls up to 30 times, 100 ms apart (about three seconds), until every usable item of the
    /// turn has a finished transcript. It then joins the non-blank transcripts with single spaces,
    /// so "turn on", "" and "the lamp" give "turn on the lamp". It returns null for a null turn, an
    /// empty result, or a turn still unfinished after the last poll.
    /// </summary>
    private async Task<string?> TurnWordsAsync(Turn? turn, CancellationToken token)
    {
        if (turn is null) return null;
        for (var wait = 0; wait < 30; wait++)
        {
            string? words = null;
            bool unfinished;
            lock (_rtGate)
            {
                // Ids missing from _rtItems and items not Real or marked Rejected are dropped, so
                // they neither hold up the wait nor add words.
                var items = turn.Items.Select(id => _rtItems.TryGetValue(id, out var u) ? u : null)
                    .Where(u => u is not null && u.Real && !u.Rejected).ToArray();
                // A turn with no usable items counts as finished, so the method returns null at
                // once instead of waiting.
                unfinished = items.Any(u => !u!.TranscriptDone);
                if (!unfinished) words = string.Join(" ", items.Select(u => u!.Transcript).Where(t => !string.IsNullOrWhiteSpace(t))).Trim();
            }
            if (!unfinished) return words is { Length: > 0 } ? words : null;
            // The delay runs outside the lock, and a cancelled token ends the wait by throwing
            // OperationCanceledException.
            await Task.Delay(100, token);
        }
        return null;
    }
    private void Greet()
    {
        long seq;
        lock (_rtGate)
        {
            // A greeting starts only when nothing else owns the conversation: no stop, no
            // withheld, active or starting response, no open turn and no playback.
            if (!Greeting || _rtStopped || _rtCreateWanted || _rtResponseActive
                || _rtResponseCreating || _rtTurn is not null || _rtPlayback is not null) return;
            // The creating flag is set before the sends, so a concurrent caller that checks the
            // same flags cannot start a second response.
            _rtResponseCreating = true;
            NewResponseState();
            // Each response gets a fresh sequence number, and its reply text is collected in the
            // buffer kept under that number.
            seq = ++_rtResponseSeq;
            _rtResponseText[seq] = new StringBuilder();
            // Both sends run under _rtGate, and Send takes the same reentrant lock, so the system
            // message is queued ahead of response.create.
            Send(new { type = "conversation.item.create", item = new
            {
                type = "message", role = "system",
                content = new[] { new { type = "input_text", text = "The voice session has just started. Greet the user now, warmly and naturally, with exactly this sentence and nothing else: "
                    + GreetingText(Language) } }
            } });
            Send(new { type = "response.create", response = new { tools = RealtimeTools(false) } });
        }
        // The trace, timer reset and state change happen after the lock is released.
        RtTrace(VoiceTraceEvent.ResponseCreate, null, null, VoiceTraceReason.Greeting,
            new VoiceTraceMetrics(ResponseSequence: seq));
        ProcessingStage = "response";
        // The previous response's first-audio figure is cleared and the clock restarted, so the
        // next measurement belongs to this greeting.
        LastFirstAudioMilliseconds = null;
        _firstAudioClock.Restart();
        Change(VoiceState.Responding);
    }

    private void Send(object message)
    {
        // Serialization runs outside the lock; only the channel handoff is guarded.
        var json = JsonSerializer.Serialize(message);
        lock (_rtGate)
        {
            var ch = _rtOut;
            // With no open channel the message is dropped, and the result of TryWrite is ignored,
            // so a write the channel refuses is lost without notice.
            if (ch is not null) ch.Writer.TryWrite(json);
        }
    }
    // Everything a new response needs assembled - its reply text and its reading of the
    // requested image. A response whose request fails leaves all of it behind otherwise,
    // and the next begins against the last one's leftovers.
    private void NewResponseState()
    {
        CancelScreenshots(false, true);
        _rtResponseActive = _rtAudioStarted = false;
        _rtResponseId = _rtCancelledResponse = _rtAssistantItem = _rtCallId = null;
        _rtReply.Clear();
        _rtPlayedMs = 0;
        // The guard returns to GuardOff and any held audio chunks and guard text are cleared.
        _rtGuard = GuardOff; _rtHeld.Clear(); _rtGuardText.Clear();
        _rtLibraryArguments = _rtCropArguments = null;
        _rtCropContinuation = null;
    }

    private RtScope? StartLocalCheck(long ticks)
    {
        RtScope scope;
        lock (_rtGate)
        {
            // Nothing is paused when playback is not audible or a barge-in is already in progress;
            // the caller then gets null.
            if (!PlaybackAudible || _rtBarged) return null;
            // Each check gets its own sequence number, and _rtPauseOwner records which check asked
            // for the pause.
            scope = CurrentScope(++_rtCheckSeq);
            _rtPauseOwner = scope.Check;
        }
        // PausePlayback runs outside the lock. The pause is credited to the playback only if no
        // newer playback began meanwhile.
        if (_audio.PausePlayback())
        {
            lock (_rtGate)
                if (_rtPlaybackSeq == scope.Playback) _rtPausedPlayback = scope.Playback;
        }
        return scope;
    }

    private bool LocalBarge(double rms, double played, RtScope expected)
    {
        lock (_rtGate)
        {
            // The barge-in counts only if the scope the caller saw still matches the current
            // response and playback sequences; a stale check does nothing.
            if (!PlaybackAudible || _rtBarged || expected.Response != _rtResponseSeq
                || expected.Playback != _rtPlaybackSeq) return false;
            // Setting _rtBarged inside the lock keeps a second check from starting its own
            // barge-in at the same time.
            _rtBarged = true;
        }
        RtTrace(VoiceTraceEvent.LocalBargeIn, null, expected.ResponseId, VoiceTraceReason.Voice,
            new VoiceTraceMetrics(Rms: rms, PlaybackMilliseconds: (long)played,
                ResponseSequence: expected.Response, PlaybackSequence: expected.Playback));
        if (InterruptRealtime("speech-start", expected)) return true;
        // When the interrupt does not go through, the flag is cleared so a later check may try
        // again.
        lock (_rtGate) _rtBarged = false;
        return false;
    }

    /// <summary>
    /// Returns the quiet-start value the caller should keep: 0 resets it, and any other value is
    /// the tick when quiet began.
    /// </summary>
    private long CloseStuckTurn(bool localSpeech, long ticks, long quietSince, long quietTicks)
    {
        bool open, forced;
        long speechTicks;
        lock (_rtGate)
        {
            open = _rtServerSpeechOpen;
            forced = _rtTurnForced;
            speechTicks = _rtServerSpeechTicks;
        }
        // A turn is only forced while the server still reports open speech, it was not already
        // forced, and no local speech is heard.
        if (!open || forced || localSpeech) return 0;
        // The first quiet call starts the quiet timer at the current tick.
        if (quietSince == 0) return ticks;
        // Both the quiet time and the time since _rtServerSpeechTicks must reach quietTicks. At a
        // 10 MHz Stopwatch with quietTicks 5,000,000 (0.5 s) and quiet starting at 100,000,000, a
        // call at 104,000,000 keeps waiting and one at 105,000,000 may force the turn.
        if (ticks - quietSince < quietTicks || ticks - speechTicks < quietTicks) return quietSince;
        lock (_rtGate)
        {
            // State is checked again because it may have changed between the two locks; only one
            // caller sets _rtTurnForced.
            if (_rtTurnForced || !_rtServerSpeechOpen) return 0;
            _rtTurnForced = true;
        }
        Send(new { type = "input_audio_buffer.commit" });
        RtTrace(VoiceTraceEvent.TurnForced, null, null, VoiceTraceReason.Other,
            new VoiceTraceMetrics(CaptureMilliseconds: (ticks - speechTicks) * 1000L / Stopwatch.Frequency));
        return 0;
    }

    private void HandleServerEvent(string message, CancellationToken token)
    {
        // Malformed JSON throws from Parse; a missing or non-string "type" becomes "" and matches
        // no case.
        using var doc = JsonDocument.Parse(message);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
        switch (type)
        {
        case "input_audio_buffer.speech_started":
            NoteSpeechMark(Str("item_id"), root, true);
            OnSpeechStarted(Str("item_id") ?? "", token);
            break;
        case "input_audio_buffer.speech_stopped":
            NoteSpeechMark(Str("item_id"), root, false);
            // Clears the flag that CloseStuckTurn reads, so a stopped turn is never forced.
            lock (_rtGate) _rtServerSpeechOpen = false;
            RtTrace(VoiceTraceEvent.ServerSpeechStopped, Str("item_id"), null, null, null);
            break;
        case "input_audio_buffer.committed":
            OnCommitted(Str("item_id") ?? "");
            break;
        case "conversation.item.input_audio_transcription.completed":
            ReportTranscriptionUsage(root);
            OnTranscript(Str("item_id") ?? "", Str("transcript") ?? "", true);
            break;
        case "conversation.item.input_audio_transcription.failed":
            OnTranscript(Str("item_id") ?? "", "", false);
            break;
        case "response.created":
            // GetProperty throws if "response" or "id" is absent.
            var responseId = root.GetProperty("response").GetProperty("id").GetString();
            OnResponseCreated(responseId);
            break;
        case "response.output_item.added":
            var item = root.GetProperty("item");
            if (item.GetProperty("type").GetString() == "message")
            {
                bool remembered;
                lock (_rtGate)
                {
                    // Only a message item of the current, uncancelled response is remembered as
                    // the assistant item; any other is only traced.
                    remembered = Str("response_id") == _rtResponseId && _rtCancelledResponse != _rtResponseId;
                    if (remembered) _rtAssistantItem = item.GetProperty("id").GetString();
                }
                if (remembered) break;
                RtTrace(VoiceTraceEvent.AssistantItemCreated,
                    item.GetProperty("id").GetString(),
                    Str("response_id"), VoiceTraceReason.Other, null);
            }
            break;
        case "response.output_audio.delta":
        case "response.audio.delta":
            OnAudio(Str("response_id"), Str("delta") ?? "", token);
            break;
        case "response.output_audio.done":
        case "response.audio.done":
            {
                var doneId = Str("response_id");
                byte[][]? decided = null;
                var doneToken = default(CancellationToken);
                lock (_rtGate)
                    if (doneId == _rtResponseId && _rtGuard == GuardHold) decided = DecideGuard(true, out doneToken);
                if (decided is not null)
                    foreach (var chunk in decided) PlayAudio(doneId, chunk, doneToken);
                lock (_rtGate)
                {
                    // This break leaves the switch; the lock statement releases _rtGate on the way
                    // out.
                    if (doneId != _rtResponseId) break;
                    // Whether the guard decided here or earlier, the stream is closed
                    // here or it never completes.
                    _rtChunks?.Writer.TryComplete();
                }
                break;
            }
        case "response.output_audio_transcript.delta":
        case "response.audio_transcript.delta":
            {
                var textResponse = Str("response_id");
                byte[][]? decided = null;
                var decidedToken = default(CancellationToken);
                lock (_rtGate)
                {
                if (textResponse == _rtResponseId && _rtCancelledResponse != _rtResponseId)
                {
                    var delta = Str("delta") ?? "";
                    var guard = _rtGuard;
                // GuardHold and GuardMuted collect text in _rtGuardText instead of the spoken reply.
                // Only GuardHold may still decide the guard, and a decision releases the held chunks
                // below.
                if (guard is GuardHold or GuardMuted)
                {
                    _rtGuardText.Append(delta);
                    if (guard == GuardHold) decided = DecideGuard(false, out decidedToken);
                }
                else AppendSaid(delta);
                }
                }
                if (decided is not null)
                    foreach (var chunk in decided) PlayAudio(textResponse, chunk, decidedToken);
                break;
            }
        case "response.output_text.delta":
        // Text deltas are kept only during the text phase and for the current, uncancelled
        // response; a missing delta appends nothing.
        lock (_rtGate) if (_rtTextPhase && Str("response_id") == _rtResponseId && _rtCancelledResponse != _rtResponseId) _rtTextAnswer.Append(Str("delta"));
        break;
        case "response.function_call_arguments.done":
            // Function calls with any other name are ignored here and get no output.
            if (Str("name") is "request_screenshot" or "diagnose_technical" or "request_screenshot_crop"
                or "search_library" or "kira_connector" or "open_technical_panel"
                or "view_technical_panel" or "zoom_technical_panel" or "view_technical_panel_crop"
                or "cancel_technical_analysis" or "annotate_technical_panel"
                or "trace_technical_panel" or "clear_technical_panel_marks"
                or "kira_procedure_next" or "kira_consult" or "record_case_work"
                || PanelVision.ActionNames.Contains(Str("name"))
                || OwnerToolNames.Contains(Str("name")))
            {
                var callId = Str("call_id");
                if (callId is not null)
                    lock (_rtGate)
                    {
                        // A tool call that arrives after its response was cancelled
                        // is told right away that it was cancelled.
                        if (Str("response_id") == _rtResponseId && _rtCancelledSeq != _rtResponseSeq)
                        {
                            // A different call still pending for this response is answered as
                            // cancelled, so every call keeps exactly one output.
                            if (_rtCallId is { } superseded && superseded != callId)
                                ScreenshotOutput(superseded, "{\"status\":\"cancelled\"}");
                            _rtCallId = callId;
                            _rtCropArguments = Str("name") == "request_screenshot_crop"
                                ? Str("arguments") ?? "" : null;
                            // Screenshot mode is "session" when the raw argument text contains the
                            // quoted word session, and "once" otherwise.
                            if (Str("name") == "request_screenshot")
                                _rtScreenshotMode = (Str("arguments") ?? "").Contains("\"session\"", StringComparison.Ordinal) ? "session" : "once";
                            // Arguments are kept for every accepted tool except request_screenshot
                            // and request_screenshot_crop, which leave them null.
                            _rtLibraryArguments = Str("name") is "search_library" or "kira_connector"
                                or "open_technical_panel" or "view_technical_panel"
                                or "zoom_technical_panel" or "view_technical_panel_crop"
                                or "cancel_technical_analysis" or "annotate_technical_panel"
                                or "trace_technical_panel" or "clear_technical_panel_marks"
                                or "kira_procedure_next" or "kira_consult" or "record_case_work"
                                or "diagnose_technical" || PanelVision.ActionNames.Contains(Str("name"))
                                || OwnerToolNames.Contains(Str("name")) ? Str("arguments") ?? "" : null;
                            _rtLibraryTool = Str("name");
                            // Leaves the switch while inside the lock, after the call has been
                            // recorded for the current response.
                            break;
                        }
                        // Cancelled before it ran or finished: every call gets
                        // its output (the API rejects a conversation that has
                        // a call without one); nobody asks the person.
                        ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                        break;
                    }
            }
            break;
        case "response.done":
            // Usage is reported before the response is finished, from the same "response" object.
            ReportResponseUsage(root.GetProperty("response"));
            OnResponseDone(root.GetProperty("response"), token);
            break;
        case "conversation.item.truncated":
            RtTrace(VoiceTraceEvent.ItemTruncated, Str("item_id"), null, null,
                new VoiceTraceMetrics(PlaybackMilliseconds: root.TryGetProperty("audio_end_ms", out var x) ? x.GetInt64() : null));
            // Asks the server for the truncated item; the answer arrives as
            // conversation.item.retrieved and goes to OnRetrieved.
            Send(new { type = "conversation.item.retrieve", item_id = Str("item_id") });
            break;
        case "conversation.item.retrieved":
            OnRetrieved(root.GetProperty("item"));
            break;
        case "conversation.item.deleted":
            RtTrace(VoiceTraceEvent.ItemDeleted,
                Str("item_id"), null, null, null);
            break;
        case "error":
            var error = root.GetProperty("error");
            // The error code comes from a string "code", then from "type", and falls back to
            // "error".
            var code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : error.TryGetProperty("type", out var ty) ? ty.GetString() ?? "error" : "error";
            Trace(VoiceTraceEvent.SdkError, null, null, null,
                new VoiceTraceMetrics(ErrorCode: Regex.IsMatch(code, "^[a-z_]{1,64}$") ? code : "other"), null, null);
            if (code == "session_expired")
            {
                // An expired session is only flagged; it sets no LastError and raises no Changed.
                _rtExpired = true;
                break;
            }
            // Not failures: a cancel while the previous one is still resolving, and a
            // commit over audio the client already played and truncated.
            if (code is "response_cancel_not_active" or "input_audio_buffer_commit_empty")
                break;
            // Every remaining code becomes LastError, and listeners are told through Changed.
            LastError = new VoiceServiceException(new VoiceFailure("provider-error", "realtime", null, Regex.IsMatch(code, "^[a-z_]{1,64}$") ? code : null)); Changed?.Invoke();
            // One active response per conversation: the withheld response.create
            // goes out when the active one is done.
            if (code == "conversation_already_has_active_response")
                lock (_rtGate)
                {
                    // Clearing creating and setting _rtCreateWanted marks a response.create as
                    // pending; while it is set, Greet does not start another.
                    _rtResponseCreating = false;
                    _rtCreateWanted = true;
                }
            break;
        }

        // Returns null when the property is absent or is not a JSON string.
        string? Str(string property) =>
            root.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.String
                ? found.GetString() : null;
    }
}
