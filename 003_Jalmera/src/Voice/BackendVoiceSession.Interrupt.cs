using System.Buffers.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalmera.Services;

namespace Jalmera.Voice;

/// <summary>
/// Realtime voice through the backend, over OpenAI's Realtime protocol. Barge-in is scoped to a response and an
/// audible item; every cancellation and truncation is bound to the exact identifiers it may affect.
/// </summary>
public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>Instruction that makes the voice model say a prepared answer word for word.</summary>
    private static string SpeakExactly(string language) =>
        language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "You are Jalmera, speaking to a truck technician. Say aloud exactly the following answer, word for word, " +
              "in a natural conversational tone; add nothing, remove nothing, change nothing:"
            : "Eres Jalmera y hablas con un técnico de camiones. Di en voz alta exactamente la siguiente respuesta, " +
              "palabra por palabra, con tono natural de conversación y español latinoamericano; no agregues, quites " +
              "ni cambies nada:";

    /// <summary>Report one exchange of the session to the backend; a failure is only traced.</summary>
    private async Task ReportExchangeAsync(Guid session, RealtimeExchange exchange)
    {
        try
        {
            // The report waits at most four seconds; a timeout or HTTP failure is traced and never
            // thrown, so the conversation goes on.
            using var request = Request(HttpMethod.Post, $"sessions/{session}/exchanges");
            request.Content = JsonContent.Create(exchange);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var response = await _http.SendAsync(request, timeout.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            Trace(VoiceTraceEvent.Failure);
        }
    }

    /// <summary>A truncated item came back: its transcript finishes the turn it was holding.</summary>
    private void OnRetrieved(JsonElement item)
    {
        var id = item.TryGetProperty("id", out var idValue) ? idValue.GetString() : null;
        var transcript = new StringBuilder();
        if (item.TryGetProperty("content", out var content))
        {
            foreach (var part in content.EnumerateArray())
            {
                if (part.TryGetProperty("transcript", out var text) && text.ValueKind == JsonValueKind.String)
                    transcript.Append(text.GetString());
            }
        }
        lock (_rtGate)
        {
            // Only an item parked by an interruption finishes a turn; a retrieve for an unknown or
            // already handled id is ignored, so a duplicate event cannot finish the same turn
            // twice.
            if (id == null || !_rtTruncated.Remove(id, out var turn)) return;
            _rtFinishing.Add(new Finished(turn, transcript.ToString(), true));
        }
        FlushFinished();
    }

    /// <summary>
    /// Cancel the current response. With an expected scope, nothing happens unless that response (and playback)
    /// is still the current one and has not been cancelled already.
    /// </summary>
    private bool InterruptRealtime(string reason, RtScope? expected = null)
    {
        string? item, responseId;
        long playedMs;
        bool audible;
        lock (_rtGate)
        {
            // A scoped call is stale when a newer response began, when a specific playback was
            // replaced, or when this response was already cancelled; Playback 0 means any playback
            // matches.
            if (expected is { } scope && (scope.Response != _rtResponseSeq
                || scope.Playback != 0 && scope.Playback != _rtPlaybackSeq || _rtCancelledSeq == scope.Response))
                return false;
            item = _rtAssistantItem;
            playedMs = _rtPlayedMs;
            responseId = _rtResponseId;
            audible = _rtAudioStarted;
            if (_rtResponseActive) Send(new { type = "response.cancel", response_id = _rtResponseId });
            // Remembering the cancelled id and sequence lets later events of this response be
            // recognised, and a second scoped interrupt of the same response return false.
            if (_rtResponseId != null) _rtCancelledResponse = _rtResponseId;
            _rtCancelledSeq = _rtResponseSeq;
            // Stopping or pausing ends a running analysis outright; any other reason only marks an
            // analysis as unheard when no audio had started.
            if (reason is "manual-stop" or "pause" && _rtAnalysis is { } analysis)
                EndAnalysis(analysis, reason == "pause" ? VoiceTraceReason.Pause : VoiceTraceReason.ManualStop);
            else if (!audible)
                AnalysisNotHeard(_rtResponseSeq);
            // Speech start and a follow-up question both replace the request, so pending
            // screenshots are cancelled as fresh in both senses.
            var fresh = reason is "speech-start" or "continued";
            CancelScreenshots(fresh, fresh);
            _rtResponseActive = false;
            // Only an item the technician actually heard is truncated to the played milliseconds;
            // its turn waits in _rtTruncated until the retrieved item supplies the transcript. A
            // response still marked as progress is deleted instead.
            if (item != null && audible && _rtProgressResponse != _rtResponseSeq)
            {
                Send(new { type = "conversation.item.truncate", item_id = item, content_index = 0, audio_end_ms = playedMs });
                if (_rtTurn is { } turn)
                {
                    _rtTruncated[item] = turn;
                    _rtTurn = null;
                }
            }
            else
            {
                // Unheard audio is deleted so the model does not treat words never played as said.
                // A "continued" interruption leaves the turn open for the new question.
                if (item != null) Send(new { type = "conversation.item.delete", item_id = item });
                if (reason != "continued") CompleteTurn("", true);
            }
            _rtAssistantItem = null;
            _rtAudioStarted = false;
            _rtToolContinuation = null;
        }

        // The scope fields are captured outside the lock only for tracing; a Check of zero or less
        // is reported as absent.
        long? response = expected?.Response;
        long? check = expected is { Check: > 0 } checkedScope ? checkedScope.Check : null;
        var metrics = new VoiceTraceMetrics(
            null, null, null, null, null, playedMs, null, null, null, null,
            null, null, null, null, Revision, null, null, null, null, null,
            null, null, null, null, null, response, null, check, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null);
        RtTrace(VoiceTraceEvent.Interrupted, item, responseId, null, metrics);
        var cause = reason switch
        {
            "speech-start" => VoiceTraceReason.SpeechStart,
            "continued" => VoiceTraceReason.NewQuestion,
            "manual-stop" => VoiceTraceReason.ManualStop,
            "pause" => VoiceTraceReason.Pause,
            "cancelled" => VoiceTraceReason.Cancelled,
            _ => VoiceTraceReason.Other,
        };
        RtTrace(VoiceTraceEvent.CancellationRequested, item, responseId, cause, null);
        LastInterruption = reason;
        // Bumping the revision before the empty playback frame lets listeners discard frames still
        // tagged with the older revision.
        Interlocked.Increment(ref _revision);
        StopRealtimePlayback();
        PlaybackChanged?.Invoke(new PlaybackFrame(false, Array.Empty<float>(), Revision, null, null));
        // Paused wins over muted, and muted over listening.
        Change(_paused ? VoiceState.Paused : _muted ? VoiceState.Muted : VoiceState.Listening);
        FlushFinished();
        return true;
    }

    private void StopRealtimePlayback()
    {
        // The token source is taken and cleared under the lock but cancelled outside it, so
        // cancellation callbacks never run while _rtGate is held.
        CancellationTokenSource? stop;
        lock (_rtGate)
        {
            stop = _rtPlaybackStop;
            _rtPlaybackStop = null;
            // Completing the chunk writer ends the playback reader; TryComplete makes a repeated
            // stop harmless.
            _rtChunks?.Writer.TryComplete();
            _rtPlayback = null;
            _rtPausedPlayback = 0;
        }
        TryCancel(stop);
        _audio.StopPlayback();
    }

    private Task StopRealtimeResponseAsync(string reason)
    {
        bool answering;
        lock (_rtGate)
        {
            // Any sign of a reply, including one still being created or only playing back, counts
            // as answering; otherwise only the analysis is ended.
            answering = _rtResponseActive || _rtResponseCreating || _rtPlayback != null || IsAnswering;
        }
        if (answering) InterruptRealtime(reason);
        else EndAnalysisBy(reason);
        return Task.CompletedTask;
    }

    private Task SetRealtimeMutedAsync(bool muted)
    {
        Trace(muted ? VoiceTraceEvent.Muted : VoiceTraceEvent.Unmuted);
        _muted = muted;
        if (muted)
        {
            // Muting cancels the current capture; unmuting only leaves the Muted state, so a
            // speaking or paused session keeps its state.
            TryCancel(_rtCapture);
            if (State == VoiceState.Listening) Change(VoiceState.Muted);
        }
        else if (State == VoiceState.Muted)
        {
            Change(VoiceState.Listening);
        }
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    private Task FinishRealtimeTurnAsync()
    {
        // Committing the input buffer closes the spoken turn on the server side.
        Send(new { type = "input_audio_buffer.commit" });
        return Task.CompletedTask;
    }

    public bool TechnicalReasoning { get; set; }

    /// <summary>The truck case the technician works on, however it was opened (null when none is).</summary>
    public Func<string?>? CaseContextText { get; set; }

    /// <summary>Text of pages of open technical documents for the reasoner: the file, the pages (1-based) and a token.</summary>
    public Func<string, int[], CancellationToken, Task<string>>? PanelText { get; set; }

    /// <summary>Usage of the technical analysis, for audit.</summary>
    public event Action<JsonObject>? ReasoningUsage;

    /// <summary>How long the technical analysis may take before Jalmera must answer without it.</summary>
    public TimeSpan ReasoningTimeout { get; set; } = TimeSpan.FromSeconds(150);

    /// <summary>Shared web-search cache; null when web search is off.</summary>
    public WebSearchCache? WebCache { get; set; }

    /// <summary>Workshop profile appended to the search instructions; null when unset.</summary>
    public Func<string?>? WebWorkshop { get; set; }

    /// <summary>Workshop terms withheld from the public search.</summary>
    public Func<IEnumerable<string>>? WebPrivateTerms { get; set; }

    private List<object> VoiceOnlyTools(bool crop)
    {
        var tools = new List<object>(ScreenshotCrop.AvailableTools(crop));
        if (SearchLibrary != null)
        {
            tools.Add(LibraryTool);
            if (OpenTechnicalPanel != null) tools.Add(PanelTool);
        }
        // Voice itself only gets the clear-marks action of the panel; the other panel tools go to
        // the reasoner.
        if (ViewTechnicalPanel != null && CropTechnicalPanel != null && PanelAction != null)
            tools.AddRange(PanelVision.ActionTools.Where(
                t => JsonSerializer.SerializeToElement(t).GetProperty("name").GetString() == "clear_technical_panel_marks"));
        tools.Add(ReasoningTool);
        return tools;
    }

    /// <summary>Add the technical reasoning rules to the conversation as a system message.</summary>
    private void SendReasoningRules()
    {
        if (!ReasoningAvailable) return;
        lock (_rtGate)
        {
            // Once the session is stopped no further item is sent.
            if (_rtStopped) return;
            Send(new { type = "conversation.item.create", item = new
            {
                type = "message",
                role = "system",
                content = new object[] { new { type = "input_text", text = ReasoningVoiceRules } },
            } });
        }
    }

    /// <summary>True when technical reasoning is on and the library can be searched.</summary>
    private bool ReasoningAvailable => TechnicalReasoning && SearchLibrary != null;

    /// <summary>Read a page of the technical library.</summary>
    public Func<int, int?, CancellationToken, Task<string>>? ReadLibraryPage { get; set; }

    private JsonArray ReasoningTools()
    {
        var tools = new List<object>();
        if (SearchLibrary != null)
        {
            tools.Add(LibraryTool);
            if (ReadLibraryPage != null) tools.Add(ReadPageTool);
            if (OpenTechnicalPanel != null) tools.Add(ReasoningPanelTool);
            if (KiraKnowledge != null) tools.AddRange(KnowledgeTools);
        }
        // Diagnosis tools need both consult and recording plus an open case, matching the
        // conditions checked before prefetching a brief.
        if (KiraConsult != null && RecordCaseWork != null && CaseId is not null) tools.AddRange(DiagnosisTools);
        if (ViewTechnicalPanel != null && CropTechnicalPanel != null)
        {
            tools.AddRange(PanelVision.Tools);
            if (PanelAction != null) tools.AddRange(PanelVision.ActionTools);
        }
        if (CasePhotos != null && ViewCasePhoto != null) tools.AddRange(PanelVision.PhotoTools);
        // Web search is offered only alongside the library.
        if (WebCache != null && SearchLibrary != null) tools.Add(WebTool);
        return new JsonArray(tools.Select(t => JsonSerializer.SerializeToNode(t)).ToArray());
    }

    /// <summary>Prior exchanges of the case as conversation items, oldest first; empty for a new case.</summary>
    public static JsonArray HistoryItems(IEnumerable<(string User, string Assistant)> exchanges)
    {
        var items = new JsonArray();
        foreach (var (user, assistant) in exchanges)
        {
            // Blank halves of an exchange are skipped, so an exchange can yield zero, one or two
            // items.
            if (!string.IsNullOrWhiteSpace(user)) items.Add(new JsonObject
            {
                ["type"] = "message", ["role"] = "user",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = user }),
            });
            if (!string.IsNullOrWhiteSpace(assistant)) items.Add(new JsonObject
            {
                ["type"] = "message", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = assistant }),
            });
        }
        return items;
    }

    /// <summary>How long the analysis waits for KIRA's brief before going on without it.</summary>
    public TimeSpan BriefWait { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Add KIRA's brief to the input, or a note that it did not arrive; a brief that arrived counts as gathered and
    /// as a used kira_consult.
    /// </summary>
    private static void TakeBrief(Analysis a, string? prefetched, JsonArray input)
    {
        var take = prefetched != null
            ? "KIRA brief for the active case (kira_consult, asked by Jalmera when this analysis started, before this " +
              "turn's report was recorded): " + prefetched +
              "\nIt is your kira_consult for this turn: do not call kira_consult again unless something recorded in " +
              "this analysis changes the next step. If you record the technician's report, ask for record_case_work in " +
              "the same round as your first search (independent tools go together)."
            : "The KIRA brief Jalmera asked for at the start did not arrive (timeout or error); call kira_consult yourself " +
              "if you need the case state.";
        input.Add(new JsonObject
        {
            ["type"] = "message", ["role"] = "user",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = take }),
        });
        // Recording the prefetched brief as gathered and as a used kira_consult stops the reasoner
        // from spending a second consult on the same state.
        if (prefetched != null) { a.Gathered.Add(prefetched); a.Used.Add("kira_consult"); }
    }

    /// <summary>Ask KIRA for the open case's status, with the codes the request reports; null unless it answers ok.</summary>
    private async Task<string?> PrefetchBriefAsync(Analysis a, string request, CancellationToken stop)
    {
        if (KiraConsult is null || RecordCaseWork is null || CaseId is null) return null;
        // At most four distinct reported codes go into the prompt; a code of kind "SPN?" is
        // written as "SPN" plus its id, e.g. "SPN 1234".
        var codes = CodeMatch.Reported(request).Select(c => c.Kind == "SPN?" ? "SPN " + c.Id : c.ToString())
            .Distinct().Take(4).ToArray();
        var prompt = (Language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "Case status" : "Estado del caso")
            + (codes.Length > 0 ? ": " + string.Join(", ", codes) : "");
        // The activity is set only when no other activity is already shown.
        a.Activity ??= "kira_consult";
        var brief = (await RunToolAsync("kira_consult", JsonSerializer.Serialize(new { question = prompt }),
            a.Turn, stop)).Item1;
        var status = Status(brief);
        var metrics = new VoiceTraceMetrics(
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, "kira_consult", "prefetch-" + status, null, null, 0, null, null,
            null, null, null, null, null, null, null, null);
        AnalysisTrace(VoiceTraceEvent.KiraFinish, a, VoiceTraceReason.Tool, metrics, null);
        // Any status other than "ok" yields null, so TakeBrief tells the reasoner the brief did
        // not arrive.
        return status == "ok" ? brief : null;
    }

    /// <summary>Fallback model for the technical analysis.</summary>
    public string? ReasoningFallbackModel { get; set; }
}
