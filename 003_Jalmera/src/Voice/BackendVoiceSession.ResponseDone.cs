/*
 * Handles the end of a realtime response. Under _rtGate it settles the per-response state and
 * picks at most one follow-up: dispatch a pending tool call, re-speak a fallback text, or finish
 * the turn. It then acts on that choice after the lock is released. CompleteTurn queues finished
 * turns, and FlushFinished releases each one only when every user item's transcript is done; it
 * then builds an evidence record, raises the completion event, keeps a bounded exchange history
 * and audits the reply. SpeakVerified checks written text against recent transcripts and tool
 * evidence, then requests an audio-only response that speaks it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    void OnResponseDone(JsonElement response, CancellationToken token)
    {
        // A missing or null status becomes an empty string, which is traced as Failed and matches
        // none of the completed or incomplete branches.
        var status = response.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        var responseId = response.TryGetProperty("id", out var id) ? id.GetString() : null;
        // These locals carry decisions made under the lock to the code after it, so tool handlers,
        // events and interruption run without holding _rtGate.
        string? finishingCallId = null, cropArguments = null, libraryArguments = null, tool = null;
        string? fallbackText = null, spokenItem = null;
        bool requestedScreenshot = false, fallbackAudit = false;
        bool cancellationStillToArrive = false, spokenCancellation = false, current;
        RtScope historical = default;
        ScreenshotOrigin origin = default;
        Action<string>? finishedReply = null;
        lock (_rtGate)
        {
            // Cancellation proves only that that response stopped.  A turn can pause, finish, and start a later
            // response.  Never treat a valid delayed cancellation as a newer turn on its response ID.
            if (status == "cancelled" && responseId == _rtResponseId && _rtCallId is { } staleCall)
            {
                // The pending call is answered with a cancelled output and cleared, so the
                // completed branch below cannot dispatch it.
                ScreenshotOutput(staleCall, """{"status":"cancelled"}""");
                _rtCallId = null;
            }
            // The scope is captured before any field changes. Trace metrics, the reply-text
            // lookup, the interruption and the tool origin all use this snapshot.
            historical = CurrentScope(0);
            // Only the response whose ID equals _rtResponseId may change turn state, and a null ID
            // never counts. Events for older responses are traced and then dropped by the early
            // return after tracing.
            current = responseId != null && responseId == _rtResponseId;
            if (current)
            {
                _rtResponseActive = false;
                // While a playback is still attached, this handler neither completes the turn nor
                // switches the state back to listening.
                cancellationStillToArrive = _rtPlayback != null;
                if (!_rtAudioStarted) AnalysisNotHeard(_rtResponseSeq);
                if (status == "cancelled")
                {
                    // Interruption is raised at most once per response ID, and only when playback
                    // is still attached. Otherwise the sequence is marked cancelled at once. For
                    // example, a repeated cancelled event for the same ID leaves
                    // spokenCancellation false.
                    spokenCancellation = cancellationStillToArrive && _rtCancelledResponse != responseId;
                    _rtCancelledResponse = responseId;
                    if (!spokenCancellation) _rtCancelledSeq = _rtResponseSeq;
                }
                else if (status == "completed" && _rtCallId != null)
                {
                    // The call and its arguments are moved out and cleared, so a second done event
                    // finds no call to dispatch. _rtLibraryTool is read but not cleared.
                    finishingCallId = _rtCallId; _rtCallId = null;
                    cropArguments = _rtCropArguments; _rtCropArguments = null;
                    libraryArguments = _rtLibraryArguments; _rtLibraryArguments = null;
                    tool = _rtLibraryTool;
                    // The origin records the session, case, turn, scope and outgoing channel.
                    // ScreenshotIsCurrent later compares these with the live fields.
                    origin = new ScreenshotOrigin(_session, CaseId, _rtTurn, historical, _rtOut);
                    // The user is asked aloud for screenshot consent only from the text phase or
                    // GuardMuted. A request_screenshot from a normal spoken reply does not trigger
                    // it.
                    requestedScreenshot = (_rtTextPhase || _rtGuard == GuardMuted) &&
                                          tool == "request_screenshot";
                }
                else if ((_rtTextPhase && status is "completed" or "incomplete") && _rtTextAnswer.ToString().Trim().Length > 0)
                {
                    // The raw text is kept here; SpeakVerified strips the preamble and audits only
                    // if _rtAuditThis was set.
                    fallbackText = _rtTextAnswer.ToString();
                    spokenItem = _rtAssistantItem;
                    fallbackAudit = _rtAuditThis;
                }
                else if (_rtGuard == GuardMuted && status is "completed" or "incomplete" &&
                         Preamble.Strip(_rtGuardText.ToString()) is { Length: > 0 } cleaned &&
                         cleaned != _rtGuardText.ToString().Trim())
                {
                    // In GuardMuted, the reply is re-spoken only when stripping the preamble actually
                    // changed it. If it did not change, the reply stands as heard.
                    fallbackText = cleaned;
                    // fallbackAudit stays false on this path, so SpeakVerified speaks the stripped
                    // text without auditing it.
                    spokenItem = _rtAssistantItem;
                }
                else if (!cancellationStillToArrive)
                    CompleteTurn(_rtReply.ToString(), status is not ("completed" or "incomplete"));
                // The text phase stays set only while a tool call is being dispatched.
                if (finishingCallId is null) _rtTextPhase = false;
            }
        }
        // Any other status, including an empty one, is traced as Failed.
        VoiceTraceReason reason = status switch
        {
            "completed" => VoiceTraceReason.Completed,
            "cancelled" => VoiceTraceReason.Cancelled,
            "incomplete" => VoiceTraceReason.Incomplete,
            _ => VoiceTraceReason.Failed
        };
        // Stale responses are traced too, but metrics are attached only for the current one.
        RtTrace(VoiceTraceEvent.ResponseCompleted, null, responseId, reason,
            !current ? null : new VoiceTraceMetrics(ResponseSequence: historical.Response));
        if (!current) return;
        if (status is "completed" or "incomplete")
        {
            // Copying the handler to a local means an unsubscribe between the null check and the
            // call cannot turn it into a null call.
            finishedReply = ReplySpoken;
            if (finishedReply != null)
            {
                string spoken;
                // The reply text is looked up by the snapshot's sequence number. A blank reply
                // raises nothing.
                lock (_rtGate)
                    spoken = ResponseText(historical.Response).Trim();
                if (spoken.Length > 0)
                    finishedReply(spoken);
            }
        }

        if (spokenCancellation)
            InterruptRealtime("cancelled", historical);

        if (finishingCallId is not null)
        {
            // Branch order matters. diagnose_technical needs arguments, and
            // cancel_technical_analysis needs none. Any other call without library arguments is
            // treated as a screenshot crop, and the rest go to the library tool handler. Returned
            // tasks are discarded.
            if (tool == "diagnose_technical" && libraryArguments != null)
                _ = AnalysisAsync(finishingCallId, origin, token, libraryArguments);
            else if (tool == "cancel_technical_analysis")
                StopAnalysisFromVoice(finishingCallId, origin);
            else if (libraryArguments == null)
                _ = HandleScreenshot(cropArguments, origin, finishingCallId, token);
            else
                _ = LibraryToolAsync(finishingCallId, origin, token, libraryArguments, tool!);
            // The consent question is asked only after the screenshot handler has been started.
            if (requestedScreenshot) AskConsentAloud();
        }
        else if (fallbackText != null && SpeakVerified(fallbackText, spokenItem, fallbackAudit)) { }
        else
        {
            // Finished turns are released before CreateResponseIfReady runs.
            FlushFinished();
            CreateResponseIfReady();
            // The state returns to Muted or Listening only if it is still Responding, no playback
            // remains, and no new response was requested.
            if (!cancellationStillToArrive && State == VoiceState.Responding && !_rtCreateWanted)
                Change(_muted ? VoiceState.Muted : VoiceState.Listening);
        }
    }

    /// <summary>
    /// A result counts as current only if nothing moved since its origin was captured: the same
    /// session, case, outgoing channel, turn, response sequence and ID, with neither the sequence
    /// nor the ID marked cancelled. A null turn or channel in the origin always fails.
    /// </summary>
    bool ScreenshotIsCurrent(ScreenshotOrigin origin, CancellationToken token) =>
        !token.IsCancellationRequested && _rtActive && !_rtStopped &&
        origin.Session == _session && origin.Case == CaseId &&
        origin.Outgoing != null && origin.Outgoing == _rtOut &&
        origin.Turn != null && origin.Turn == _rtTurn &&
        origin.Response.Response == _rtResponseSeq &&
        origin.Response.ResponseId == _rtResponseId && _rtCancelledSeq != origin.Response.Response &&
        _rtCancelledResponse != origin.Response.ResponseId;

    async Task<ScreenCropResult> PrepareCropAsync(ScreenCaptureReference source, ScreenCropRequest region,
        CancellationToken token)
    {
        try
        {
            // WaitAsync lets the token end the wait even if the crop task does not observe it.
            return await CropScreenshot(source, region, token).WaitAsync(token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // A cancellation not caused by this token becomes a "cancelled" result. Cancellation
            // of this token propagates to the caller.
            return new ScreenCropResult("cancelled", (byte[]?)null);
        }
        catch (OutOfMemoryException)
        {
            return new ScreenCropResult("resource-unavailable", (byte[]?)null);
        }
        catch (Exception x) when (x is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException or FormatException or NotSupportedException or ArgumentException
            or InvalidOperationException)
        {
            // Only these expected failure types become "original-unavailable"; any other exception
            // propagates.
            return new ScreenCropResult("original-unavailable", (byte[]?)null);
        }
    }

    static JsonObject ToolUse(string tool, string arguments, string status, string output, long ms)
    {
        var use = new JsonObject { ["tool"] = tool, ["status"] = status, ["ms"] = ms };
        try
        {
            // Malformed arguments leave query absent. Otherwise the first non-blank string among
            // the keys, in the listed order, wins and is cut to 300 characters.
            if (JsonNode.Parse(arguments) is JsonObject args)
            {
                foreach (var key in new[] { "query", "question", "q", "code", "topic" })
                {
                    if (args[key] is JsonValue value && value.TryGetValue<string>(out var text) &&
                        !string.IsNullOrWhiteSpace(text))
                    {
                        use["query"] = text.Length > 300 ? text[..300] : text;
                        break;
                    }
                }
            }
        }
        catch (JsonException)
        {
        }
        var documents = new JsonArray();
        try
        {
            // At most the first eight results are read, each named by "document" or else "title".
            // A non-string name throws InvalidOperationException, which is caught and stops the
            // loop, while entries already added are kept.
            if (JsonNode.Parse(output)?["results"] is JsonArray results)
            {
                foreach (var result in results.Take(8))
                {
                    var name = (result?["document"] ?? result?["title"])?.GetValue<string>();
                    if (name != null)
                        documents.Add(new JsonObject
                        {
                            ["document"] = name.Length > 160 ? name[..160] : name,
                            ["page"] = result!["page"]?.DeepClone()
                        });
                }
            }
        }
        catch (Exception x) when (x is JsonException or InvalidOperationException or FormatException)
        {
        }
        // The documents key is omitted when no result had a name.
        if (documents.Count > 0)
            use["documents"] = documents;
        return use;
    }

    string TurnEvidence(Finished finished, string transcript)
    {
        // Nodes are deep-cloned because they already belong to Turn.Tools, and a JsonNode can have
        // only one parent.
        var tools = new JsonArray(finished.Turn.Tools.Select(t => t.DeepClone()).ToArray());
        // Documents from all tools are flattened in tool order and capped at ReasoningRounds
        // entries.
        var documents = new JsonArray(finished.Turn.Tools
            .SelectMany(t => t["documents"] as JsonArray ?? new JsonArray())
            .Take(ReasoningRounds)
            .Select(d => d!.DeepClone())
            .ToArray());
        // Any tool whose status is not ok or no_results becomes a failure entry, including one
        // whose status is missing.
        var failures = new JsonArray(finished.Turn.Tools
            .Where(t => t["status"]?.GetValue<string>() is not ("ok" or "no_results"))
            .Select(t => (JsonNode)new JsonObject
            {
                ["stage"] = "tool",
                ["tool"] = t["tool"]?.DeepClone(),
                ["code"] = t["status"]?.DeepClone()
            })
            .ToArray());
        if (finished.Interrupted)
            failures.Add(new JsonObject { ["stage"] = "reply", ["code"] = "interrupted" });
        if (string.IsNullOrWhiteSpace(transcript))
            failures.Add(new JsonObject { ["stage"] = "transcription", ["code"] = "empty" });
        // The context is cut to 1500 characters, but its full length is still reported. For
        // example, a 2000-character context stores 1500 characters with case_context_chars set to
        // 2000.
        var context = _rtLastContext ?? "";
        return new JsonObject
        {
            ["asked"] = transcript,
            ["transcript"] = transcript,
            ["reply"] = finished.Reply.Length > 4000 ? finished.Reply[..4000] : finished.Reply,
            ["model_input"] = new JsonObject
            {
                ["mode"] = "realtime",
                ["case_context"] = context.Length > 1500 ? context[..1500] : context,
                ["case_context_chars"] = context.Length,
                ["photo"] = finished.Turn.Photo != null,
                ["screen"] = finished.Turn.Screenshot,
                ["tool_outputs"] = finished.Turn.Evidence.Count
            },
            ["tools"] = tools,
            ["documents"] = documents,
            ["failures"] = failures,
            ["latency"] = new JsonObject
            {
                ["first_audio_ms"] = LastFirstAudioMilliseconds,
                ["total_ms"] = finished.Turn.Clock.ElapsedMilliseconds
            }
        }.ToJsonString();
    }

    void CompleteTurn(string reply, bool interrupted)
    {
        // In OnResponseDone this runs with _rtGate held. An interrupted turn finishes even with
        // pending work. An uninterrupted turn stays open while screenshots, a crop or tool
        // continuation, or an attached live analysis still refer to it.
        var turn = _rtTurn;
        if (turn == null) return;
        if (ProgressKeepsTurn(turn)) return;
        if (!interrupted &&
            (_rtScreenshots.Any(x => x.Origin.Turn == turn) ||
             _rtCropContinuation is { } crop && crop.Turn == turn ||
             _rtToolContinuation == turn ||
             _rtAnalysis is { Ended: false, Detached: false } analysis && analysis.Turn == turn))
            return;
        // The turn leaves the active slot and waits in _rtFinishing until FlushFinished finds its
        // transcripts done.
        _rtTurn = null;
        _rtFinishing.Add(new Finished(turn, reply, interrupted));
    }

    void FlushFinished()
    {
        var ready = new List<Finished>();
        lock (_rtGate)
        {
            // Iterating a copy allows removal inside the loop.
            foreach (var finished in _rtFinishing.ToArray())
            {
                // A turn with no items passes All at once. An item missing from _rtItems holds the
                // turn back.
                if (finished.Turn.Items.All(id => _rtItems.TryGetValue(id, out var item) && item.TranscriptDone))
                {
                    ready.Add(finished);
                    _rtFinishing.Remove(finished);
                }
            }
        }
        foreach (var finished in ready)
        {
            string transcript;
            lock (_rtGate)
                transcript = string.Join(" ", finished.Turn.Items
                    .Select(id => _rtItems[id].Transcript)
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            var turnResponse = new VoiceTurnResponse(transcript, finished.Reply, Array.Empty<byte>(), 24000,
                finished.Turn.Photo, false, finished.Turn.Screenshot, false, TurnEvidence(finished, transcript));
            Trace(VoiceTraceEvent.TurnCompleted, null,
                finished.Interrupted ? VoiceTraceReason.Interrupted : VoiceTraceReason.Finished,
                null, null, null, null);
            // Listeners are invoked outside the lock.
            TurnCompleted?.Invoke(turnResponse, Revision);
            lock (_rtGate)
            {
                // Only the eight most recent exchanges are kept; the oldest is dropped first.
                _rtExchanges.Add((transcript, finished.Reply));
                if (_rtExchanges.Count > 8)
                    _rtExchanges.RemoveAt(0);
            }
            AuditReply(finished, transcript);
            if (CaseId is { } caseId && _session is { } session)
                ReportExchangeAsync(session,
                    new RealtimeExchange(caseId, finished.Turn.Id, transcript, finished.Reply, finished.Interrupted));
        }
    }

    void AuditReply(Finished finished, string transcript)
    {
        string[] evidence;
        lock (_rtGate)
        {
            // Empty transcripts are not queued, and the queue keeps the 30 most recent.
            if (transcript != "")
            {
                _rtReplyEvidence.Enqueue(transcript);
                while (_rtReplyEvidence.Count > 30)
                    _rtReplyEvidence.Dequeue();
            }
            // The transcript is recorded even when the audit is skipped for a turn without tool
            // evidence or one that was interrupted.
            if (finished.Turn.Evidence.Count == 0 || finished.Interrupted) return;
            evidence = [.. _rtReplyEvidence, .. finished.Turn.Evidence, transcript];
        }
        var unsupported = ReplyAudit.Unsupported(finished.Reply, evidence);
        if (unsupported.Count == 0) return;
        lock (_rtGate)
        {
            // A stopped session gets no correction message, and listeners are not told.
            if (_rtStopped) return;
            Send(new
            {
                type = "conversation.item.create",
                item = new
                {
                    type = "message",
                    role = "system",
                    content = new[] { new { type = "input_text", text = ReplyAudit.Correction(unsupported) } }
                }
            });
        }
        UnsupportedClaims?.Invoke(unsupported);
    }

    bool SpeakVerified(string written, string? writtenItem, bool audit = true)
    {
        string[] evidence;
        Turn? turn;
        lock (_rtGate)
        {
            // The work is split into two locked phases, with the audit running between them
            // outside the lock.
            turn = _rtTurn;
            if (turn == null || _rtStopped) return false;
            var known = new List<string>();
            foreach (var item in _rtReplyEvidence)
                known.Add(item);
            known.AddRange(turn.Evidence);
            // Items missing from _rtItems contribute empty strings.
            known.AddRange(turn.Items.Select(id => _rtItems.TryGetValue(id, out var user) ? user.Transcript ?? "" : ""));
            evidence = known.ToArray();
        }
        written = Preamble.Strip(written);
        IReadOnlyList<string> unsupported = audit ? ReplyAudit.Unsupported(written, evidence) : Array.Empty<string>();
        var spoken = audit ? ReplyAudit.WithoutUnsupported(written, unsupported, Language) : written;
        long responseSeq;
        lock (_rtGate)
        {
            // The turn and response flags are checked again after the unlocked audit. If anything
            // changed, nothing is sent and false is returned.
            if (_rtStopped || turn != _rtTurn || _rtResponseActive || _rtResponseCreating) return false;
            if (writtenItem != null)
                Send(new { type = "conversation.item.delete", item_id = writtenItem });
            _rtResponseCreating = true;
            _rtPlayback = null;
            _rtPausedPlayback = 0;
            // Playback is reset and a new sequence gets a fresh text buffer. tool_choice none
            // keeps the spoken response from calling tools.
            NewResponseState();
            responseSeq = ++_rtResponseSeq;
            _rtResponseText[responseSeq] = new StringBuilder();
            Send(new
            {
                type = "response.create",
                response = new
                {
                    output_modalities = new[] { "audio" },
                    tool_choice = "none",
                    instructions = SpeakExactly(Language) + "\n\n" + spoken
                }
            });
        }
        // Events are raised after the lock is released.
        if (unsupported.Count > 0)
            UnsupportedClaims?.Invoke(unsupported);
        VerifiedBeforeSpeaking?.Invoke(unsupported, spoken);
        RtTrace(VoiceTraceEvent.VerifiedSpeechRequested, null, null, null,
            new VoiceTraceMetrics(ResponseSequence: responseSeq));
        return true;
    }
}
