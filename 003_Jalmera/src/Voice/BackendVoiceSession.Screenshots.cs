/*
 * Runs the realtime model's screen-permission and screenshot flow and the tool list it is offered,
 * and keeps image items in the server conversation current. It also writes trace events and drives
 * the loop that renews the realtime connection. Pending screenshot operations live in
 * _rtScreenshots, and each tool call is answered at most once through ScreenshotOutput. A consent
 * request can be detached: the call is answered with interim text so the model keeps talking, and
 * the operation stays queued. When the user later answers on the bar, DetachedConsentAnswered adds
 * a synthetic user message and asks for a new response.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>
    /// Picks the granted or denied event from the flag and records the permission source, mode and
    /// screen together with the current case id.
    /// </summary>
    public void TraceScreenPermission(bool granted, string source, string mode, string screen)
        => RtTrace(granted ? VoiceTraceEvent.ScreenPermissionGranted
            : VoiceTraceEvent.ScreenPermissionDenied,
            metrics: new VoiceTraceMetrics(
                CaseId: CaseId, PermissionSource: source, PermissionMode: mode, Screen: screen));

    public string ScreenshotMode { get; private set; } = "once";            // "once" | "always"
    public Func<bool, bool>? AnswerScreenPermission { get; set; }

    /// <summary>
    /// True while any queued screenshot operation is still waiting for the user's permission
    /// answer.
    /// </summary>
    private bool ConsentPending => _rtScreenshots.Any(o => o.Consent);

    public bool VerifyBeforeSpeaking { get; set; }
    public event Action<IReadOnlyList<string>, string>? VerifiedBeforeSpeaking;

    public Func<string, CancellationToken, Task<string>>? SearchLibrary { get; set; }
    public TimeSpan LibraryTimeout { get; set; } = TimeSpan.FromSeconds(15);

    public TimeSpan ConsultTimeout { get; set; } = TimeSpan.FromSeconds(8);
    public Func<string, string, CancellationToken, Task<string>>? KiraKnowledge { get; set; }
    public Func<string, JsonObject, CancellationToken, Task<string>>? KiraConsult { get; set; }
    public event Action<IReadOnlyList<string>>? UnsupportedClaims;
    public Func<string, string, Guid?, CancellationToken, Task<string>>? RecordCaseWork { get; set; }
    public Func<int?, int?, bool, CancellationToken, Task<string>>? OpenTechnicalPanel { get; set; }
    public Func<CancellationToken, Task<PanelVisionResult>>? ViewTechnicalPanel { get; set; }
    public Func<CancellationToken, Task<string>>? CasePhotos { get; set; }
    public Func<string, CancellationToken, Task<PanelVisionResult>>? ViewCasePhoto { get; set; }
    public Func<string, int, int, int, int, CancellationToken, Task<PanelVisionResult>>? CropTechnicalPanel { get; set; }
    public Func<string, string, CancellationToken, Task<string>>? PanelAction { get; set; }

    /// <summary>
    /// With reasoning available and a case open, only the voice-only set is returned and nothing
    /// below runs. Otherwise the list grows from the screenshot tools, adding groups only when
    /// their callbacks are wired.
    /// </summary>
    private object[] RealtimeTools(bool crop)
    {
        if (ReasoningAvailable && CaseId is not null) return VoiceOnlyTools(crop).ToArray();
        var tools = new List<object>(ScreenshotCrop.AvailableTools(crop));
        if (SearchLibrary is not null)
        {
            tools.Add(LibraryTool);
            // Panel and knowledge tools are nested under the library check. For example,
            // OpenTechnicalPanel set while SearchLibrary is null gives no panel tool.
            if (OpenTechnicalPanel is not null) tools.Add(PanelTool);
            if (KiraKnowledge is not null) tools.AddRange(KnowledgeTools);
        }
        // Diagnosis tools need both the consult and record callbacks and an open case.
        if (KiraConsult is not null && RecordCaseWork is not null && CaseId is not null) tools.AddRange(DiagnosisTools);
        if (ViewTechnicalPanel is not null && CropTechnicalPanel is not null)
        {
            // Vision tools need both view and crop callbacks; action tools additionally need
            // PanelAction.
            tools.AddRange(PanelVision.Tools);
            if (PanelAction is not null) tools.AddRange(PanelVision.ActionTools);
        }
        if (ReasoningAvailable && CaseId is not null) tools.Add(ReasoningTool);
        return tools.ToArray();
    }

    /// <summary>
    /// A new view deletes every earlier panel image from the server conversation first, so only
    /// images of the current view remain. Calls with newView false add to that view's images.
    /// </summary>
    private void SendPanelImage(PanelVisionResult result, bool newView)
    {
        if (newView)
        {
            foreach (var earlier in _rtPanelImageItems)
                Send(new { type = "conversation.item.delete", item_id = earlier });
            _rtPanelImageItems.Clear();
        }
        // A fixed prefix plus the first 22 hex characters of a fresh GUID (31 characters). Keeping
        // the id is what lets a later new view delete this item.
        var itemId = "joelpanel" + Guid.NewGuid().ToString("N")[..22];
        _rtPanelImageItems.Add(itemId);
        Send(new { type = "conversation.item.create", item = new
        {
            id = itemId, type = "message", role = "user",
            content = PanelVision.ImageContent(result),
        } });
    }

    /// <summary>
    /// Drops a pending crop continuation, cancels the active tool call and stops queued screenshot
    /// operations. The flags let consent requests or detached ones survive.
    /// </summary>
    private void CancelScreenshots(bool keepConsent = false, bool keepDetached = false)
    {
        if (_rtCropContinuation is { } origin)
        {
            CropTrace(VoiceTraceEvent.CropContinuationDiscarded, origin, CropTraceResult.Cancelled);
            _rtCropContinuation = null;
            // && binds before ||: a response is wanted if a next turn is queued, or if the current
            // turn is not the one the crop came from.
            _rtCreateWanted = _rtNextTurn is not null || _rtTurn is not null && !ReferenceEquals(_rtTurn, origin.Turn);
        }
        var call = _rtCallId;
        // The active call gets a cancelled output unless consent is being kept and a consent
        // operation still belongs to that same call.
        if (call is not null && (!keepConsent || !_rtScreenshots.Any(o => o.Consent && o.Call == call)))
        {
            ScreenshotOutput(call, "{\"status\":\"cancelled\"}");
            _rtCallId = null;
        }
        // Iterates a copy, because removing from the collection while enumerating it would throw.
        foreach (var operation in _rtScreenshots.ToArray())
        {
            if (keepConsent && operation.Consent) continue;
            if (keepDetached && operation.Detached) continue;
            _rtScreenshots.Remove(operation);
            // The token is read before Cancel so FinishScreenshotPermission gets this operation's
            // token, with false as its flag.
            var token = operation.Stop.Token;
            operation.Stop.Cancel();
            FinishScreenshotPermission(token, false);
            // Only operations from the current outgoing connection are answered; operations from
            // an older connection are removed without output.
            if (ReferenceEquals(operation.Origin.Outgoing, _rtOut))
                ScreenshotOutput(operation.Call, "{\"status\":\"cancelled\"}");
        }
    }

    private void ScreenshotOutput(string call, string output)
    {
        // Add fails for a call id already answered, so each call gets one function_call_output. If
        // CancelScreenshots reaches the same call through _rtCallId and through an operation, it
        // sends only once.
        if (_rtScreenshotOutputs.Add(call))
            Send(new { type = "conversation.item.create", item = new
            {
                type = "function_call_output", call_id = call, output,
            } });
    }

    /// <summary>
    /// Uses the origin's session, response, capture, case and turn, not the current ones. A trace
    /// written after later turns still describes the request that started the crop. Without a
    /// timeline it does nothing.
    /// </summary>
    private void CropTrace(VoiceTraceEvent kind, ScreenshotOrigin origin, CropTraceResult? result = null)
    {
        var timeline = _timeline;
        if (timeline is null) return;
        var metrics = new VoiceTraceMetrics(
            ResponseSequence: origin.Response.Response, CaptureId: origin.Capture, CaseId: origin.Case,
            TurnId: origin.Turn?.Id, CropResult: result);
        timeline.Write(kind, null, State, VoiceTraceReason.Tool, null, metrics, origin.Session, null, null,
            null, origin.Response.ResponseId, origin.Call);
    }

    /// <summary>
    /// Any status not listed, including a new one, maps to Other instead of failing.
    /// </summary>
    private static CropTraceResult CropResultKind(string status) => status switch
    {
        "ok" => CropTraceResult.Ok,
        "invalid-region" => CropTraceResult.InvalidRegion,
        "capture-not-current" => CropTraceResult.CaptureNotCurrent,
        "not-authorized" => CropTraceResult.NotAuthorized,
        "region-too-large-request-smaller-region" => CropTraceResult.RegionTooLarge,
        "original-changed" => CropTraceResult.OriginalChanged,
        "original-too-large" => CropTraceResult.OriginalTooLarge,
        "original-unavailable" => CropTraceResult.OriginalUnavailable,
        "resource-unavailable" => CropTraceResult.ResourceUnavailable,
        "cancelled" => CropTraceResult.Cancelled,
        _ => CropTraceResult.Other,
    };

    /// <summary>
    /// Reads audio_start_ms or audio_end_ms from the server event and ignores the event if the
    /// field is missing or not an integer.
    /// </summary>
    private void NoteSpeechMark(string itemId, JsonElement root, bool start)
    {
        if (string.IsNullOrEmpty(itemId)) return;
        if (!root.TryGetProperty(start ? "audio_start_ms" : "audio_end_ms", out var mark)
            || mark.ValueKind != JsonValueKind.Number || !mark.TryGetInt64(out var ms)) return;
        lock (_rtGate)
        {
            var item = Item(itemId);
            // The start mark is kept from the first event only, while the end mark is overwritten
            // by each later one.
            if (start) item.AudioStartMs ??= ms;
            else item.AudioEndMs = ms;
        }
    }

    /// <summary>
    /// Answers each undetached consent call with interim text so the model can reply to the user's
    /// new speech. The operation stays queued for the bar's answer, and Detached stops a second
    /// output for it.
    /// </summary>
    private void KeepConsentOpen(string itemId)
    {
        foreach (var operation in _rtScreenshots.Where(o => o.Consent && !o.Detached))
        {
            operation.Detached = true;
            ScreenshotOutput(operation.Call, "The user has not answered yet: the screen permission request stays open on Jalmera's bar (Allow or No, with the screen to choose and Identify when there are several). Nothing is authorized and no screenshot was taken. Answer what the user just said in one or two sentences, then ask again whether they allow it. Do not describe the screen.");
            RtTrace(VoiceTraceEvent.ScreenPermissionKept, itemId);
        }
    }

    /// <summary>
    /// Same detaching as KeepConsentOpen, but the text tells the model to ask for permission now,
    /// and a response is requested.
    /// </summary>
    private void AskConsentAloud()
    {
        lock (_rtGate)
        {
            foreach (var operation in _rtScreenshots.Where(o => o.Consent && !o.Detached))
            {
                operation.Detached = true;
                ScreenshotOutput(operation.Call, "The screen permission request is now shown on Jalmera's bar (Allow or No). Nothing is authorized and no screenshot was taken. Ask the user now, in one short sentence, whether you may see the screen (once for this question, or automatically during this voice session). Do not call request_screenshot again and do not describe the screen.");
                RtTrace(VoiceTraceEvent.ScreenPermissionKept);
            }
            _rtCreateWanted = true;
        }
        // Called after the lock is released.
        CreateResponseIfReady();
    }

    /// <summary>
    /// Removes the operation and finishes its permission with true. The trace is skipped for quiet
    /// operations.
    /// </summary>
    private void DetachedConsentAnswered(ScreenshotOperation operation, bool granted)
    {
        lock (_rtGate)
        {
            _rtScreenshots.Remove(operation);
            FinishScreenshotPermission(operation.Stop.Token, true);
            if (!operation.Quiet)
                RtTrace(VoiceTraceEvent.ScreenPermissionAnswered,
                    reason: granted ? VoiceTraceReason.Granted : VoiceTraceReason.Denied);
            var origin = operation.Origin;
            // Nothing is injected for a denial, a quiet request, a stopped or inactive session, or
            // a grant whose session, case or connection has since changed.
            if (!granted || operation.Quiet || !_rtActive || _rtStopped
                || origin.Session != _session || origin.Case != CaseId
                || !ReferenceEquals(origin.Outgoing, _rtOut)) return;
            var itemId = "joelgrant" + Guid.NewGuid().ToString("N")[..22];
            // The synthetic item is marked real, committed, answered and fully transcribed with
            // empty text, so turn handling treats it as finished user input.
            _rtItems[itemId] = new UserItem { Real = true, Committed = true, Answered = true, TranscriptDone = true, Transcript = "" };
            Send(new { type = "conversation.item.create", item = new
            {
                id = itemId, type = "message", role = "user",
                content = new object[] { new { type = "input_text", text = "(On Jalmera's bar the user pressed Allow for the screen permission requested earlier.)" } },
            } });
            // While a response is active or being created, or playback is still running, the item
            // joins the next turn; otherwise it joins the current turn. A turn is created if none
            // exists.
            var busy = _rtResponseActive || _rtResponseCreating || _rtPlayback is { IsCompleted: false };
            var turn = busy ? (_rtNextTurn ??= new Turn()) : (_rtTurn ??= new Turn());
            turn.Items.Add(itemId);
            _rtCreateWanted = true;
        }
        CreateResponseIfReady();
    }

    /// <summary>
    /// Same pattern as SendPanelImage but with its own list and a 24-character GUID slice, so
    /// screenshots and panel images are replaced independently.
    /// </summary>
    private void SendImageItem(List<object> content, bool replaceEarlier)
    {
        if (replaceEarlier)
        {
            foreach (var earlier in _rtImageItems)
                Send(new { type = "conversation.item.delete", item_id = earlier });
            _rtImageItems.Clear();
        }
        var itemId = "joelimg" + Guid.NewGuid().ToString("N")[..24];
        _rtImageItems.Add(itemId);
        Send(new { type = "conversation.item.create", item = new
        {
            id = itemId, type = "message", role = "user", content,
        } });
    }

    /// <summary>
    /// Snapshots response and playback sequences and the response id; a check of 0 means none, as
    /// TraceStale shows.
    /// </summary>
    private RtScope CurrentScope(long check = 0) => new(_rtResponseSeq, _rtPlaybackSeq, _rtResponseId, check);

    /// <summary>
    /// An unknown response sequence gives an empty string.
    /// </summary>
    private string ResponseText(long response)
        => _rtResponseText.TryGetValue(response, out var text) ? text.ToString() : "";

    private void RtTrace(VoiceTraceEvent kind, string? item = null, string? response = null,
        VoiceTraceReason? reason = null, VoiceTraceMetrics? metrics = null)
    {
        // Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms; a value of 0 or less
        // is written as no turn.
        var turn = Interlocked.Read(ref _traceTurn);
        var timeline = _timeline;
        if (timeline is null) return;
        timeline.Write(kind, turn > 0 ? turn : null, State, reason, null, metrics, _traceSession, null, null,
            item, response, null);
    }

    private void TraceStale(VoiceTraceReason reason, RtScope scope, string? item)
    {
        long current;
        // Reads the current sequence under the lock so the trace can compare it with the stale
        // scope's sequence.
        lock (_rtGate) current = _rtResponseSeq;
        RtTrace(VoiceTraceEvent.StaleEvent, item, scope.ResponseId, reason, new VoiceTraceMetrics(
            ResponseSequence: scope.Response, PlaybackSequence: scope.Playback,
            CheckId: scope.Check != 0 ? scope.Check : null, CurrentResponseSequence: current));
    }

    /// <summary>
    /// Audible only once audio has started and the playback task has not completed.
    /// </summary>
    private bool PlaybackAudible => _rtAudioStarted && _rtPlayback is { IsCompleted: false };

    public TimeSpan RealtimeRenewAfter { get; set; } = TimeSpan.FromMinutes(50);
    public TimeSpan RealtimeRenewCheck { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan RealtimeRenewMinimum { get; set; } = TimeSpan.FromMinutes(1);
    public int RealtimeRenewals { get; private set; }
    /// <summary>
    /// True only when nothing is in flight: no response, playback, open server speech, turn, tool
    /// continuation, analysis, screenshot, finishing item or pending create. All of these are read
    /// under one lock.
    /// </summary>
    private bool RealtimeQuiet()
    {
        lock (_rtGate) return !_rtResponseActive && !_rtResponseCreating && (_rtPlayback is null || _rtPlayback.IsCompleted)
            && !_rtServerSpeechOpen && _rtTurn is null && _rtNextTurn is null && _rtToolContinuation is null
            && _rtAnalysis is null && _rtScreenshots.Count == 0 && _rtFinishing.Count == 0 && !_rtCreateWanted;
    }
    /// <summary>
    /// Reconnects while the loop returns Renew, stopping on any other end, on cancellation or when
    /// the case changes. Only the first pass gets first as true.
    /// </summary>
    private async Task RunRealtimeAsync(Guid caseId, CancellationToken cancellationToken)
    {
        try
        {
            var first = true;
            while (true)
            {
                if (await RealtimeLoopAsync(caseId, cancellationToken, first) != RealtimeEnd.Renew
                    || cancellationToken.IsCancellationRequested || CaseId != caseId) break;
                first = false;                                      // RENEWAL
                RealtimeRenewals++;
                Trace(VoiceTraceEvent.RealtimeRenewed, null, null, null,
                    new VoiceTraceMetrics(Revision: RealtimeRenewals), null, null);
            }
        }
        finally
        {
            // Runs however the loop ends: deletes the session and clears ready and paused. An
            // Error state is left visible and only Changed is raised; otherwise the state goes to
            // Off.
            await DeleteSessionAsync();
            _ready = _paused = false;
            if (State != VoiceState.Error) Change(VoiceState.Off);
            else Changed?.Invoke();
            Trace(VoiceTraceEvent.RealtimeStopped, null, null, null, null, null, null);
        }
    }

    public bool Greeting { get; set; }

    /// <summary>
    /// "en" gets English; any other language code gets Spanish.
    /// </summary>
    public static string GreetingText(string language) => language == "en"
        ? "Hi, I'm Jalmera. How can I help you?"
        : "Hola, soy Jalmera. ¿En qué te puedo ayudar?";

    /// <summary>
    /// Requires all three panel callbacks. The stopped check is made under the lock so no system
    /// message is sent after the session stops.
    /// </summary>
    private void SendPanelRules()
    {
        if (ViewTechnicalPanel is null || CropTechnicalPanel is null || PanelAction is null) return;
        lock (_rtGate)
        {
            if (_rtStopped) return;
            Send(new { type = "conversation.item.create", item = new
            {
                type = "message", role = "system",
                content = new object[] { new { type = "input_text", text = PanelRules } },
            } });
        }
    }

    private void SendDiagnosisRules()
    {
        // Needs both diagnosis callbacks and an open case, matching the condition for offering the
        // diagnosis tools.
        if (KiraConsult is null || RecordCaseWork is null || CaseId is null) return;
        if (ReasoningAvailable) return; // Realtime exposes neither consult_kira nor the rule that announces a useless tool
        lock (_rtGate)
        {
            if (_rtStopped) return;
            Send(new { type = "conversation.item.create", item = new
            {
                type = "message", role = "system",
                content = new object[] { new { type = "input_text", text = DiagnosisRules } },
            } });
        }
    }
}
