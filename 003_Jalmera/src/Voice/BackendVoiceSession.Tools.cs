using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalmera.Services;

namespace Jalmera.Voice;

/// <summary>
/// The tools the models call: one dispatcher for every library, KIRA, panel, photo and owner tool,
/// its answer to the realtime conversation, and the technical analysis's reasoning loop over the
/// backend's /reason route.
/// </summary>
public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>
    /// Runs one tool through the delegate MainWindow set for it. The result is the tool's JSON
    /// output; the image is the panel view or photo a view tool returned, null otherwise. A tool
    /// without a delegate, a timeout or a failure is answered with a status, never thrown.
    /// </summary>
    private async Task<(string Result, PanelVisionResult? Image)> RunToolAsync(string tool, string arguments, Turn turn, CancellationToken stop)
    {
        JsonObject args;
        try { args = JsonNode.Parse(string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { return (Status("invalid-arguments", "The arguments are not a JSON object."), null); }
        string Text(string key) => args[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        int? Number(string key) => args[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
        // A view answers with its JSON and hands its image on; a failed view carries no image.
        static (string, PanelVisionResult?) Seen(PanelVisionResult r) => (r.Json, r.Image is { Length: > 0 } ? r : null);
        try
        {
            switch (tool)
            {
                case "search_library" when SearchLibrary is { } search:
                    return (CodeMatch.Annotate(tool, await search(Text("query"), stop).WaitAsync(LibraryTimeout, stop),
                        await TurnWordsAsync(turn, stop) ?? ""), null);
                case "read_library_page" when ReadLibraryPage is { } read:
                    return (CodeMatch.Annotate(tool, await read(Number("result") ?? 1, Number("page"), stop).WaitAsync(LibraryTimeout, stop),
                        await TurnWordsAsync(turn, stop) ?? ""), null);
                case "open_technical_panel" when OpenTechnicalPanel is { } open:
                    return (await open(Number("result"), Number("page"), args["last"] is JsonValue l && l.TryGetValue<bool>(out var last) && last, stop)
                        .WaitAsync(LibraryTimeout, stop), null);
                case "kira_connector" or "kira_procedure_next" when KiraKnowledge is { } knowledge:
                    return (await knowledge(tool, arguments, stop).WaitAsync(LibraryTimeout, stop), null);
                case "kira_consult" when KiraConsult is { } consult:
                    // No context object: MainWindow reads the programs on screen for the case.
                    return (await consult(Text("question"), null!, stop).WaitAsync(ConsultTimeout, stop), null);
                case "record_case_work" when RecordCaseWork is { } record:
                    return (await record(arguments, await TurnWordsAsync(turn, stop) ?? "", turn.Id, stop).WaitAsync(LibraryTimeout, stop), null);
                case "view_technical_panel" when ViewTechnicalPanel is { } view:
                    return Seen(await view(stop).WaitAsync(LibraryTimeout, stop));
                case "view_technical_panel_crop" when CropTechnicalPanel is { } crop:
                    return Seen(await crop(Text("view_id"), Number("x") ?? 0, Number("y") ?? 0, Number("width") ?? 0, Number("height") ?? 0, stop)
                        .WaitAsync(LibraryTimeout, stop));
                case "list_case_photos" when CasePhotos is { } photos:
                    return (await photos(stop).WaitAsync(LibraryTimeout, stop), null);
                case "view_case_photo" when ViewCasePhoto is { } photo:
                    return Seen(await photo(Text("photo_id"), stop).WaitAsync(LibraryTimeout, stop));
                case "record_teaching" when PanelAction is { } teach:
                    // The panel records a teaching only from what the owner said: the turn's own words go with it.
                    args["_owner_words"] = await TurnWordsAsync(turn, stop);
                    return (await teach(tool, args.ToJsonString(), stop).WaitAsync(LibraryTimeout, stop), null);
                case var action when PanelVision.ActionNames.Contains(action) && PanelAction is { } act:
                    return (await act(tool, arguments, stop).WaitAsync(LibraryTimeout, stop), null);
                case var owner when OwnerToolNames.Contains(owner):
                    return (await RunOwnerToolAsync(tool, arguments, turn, stop), null);
            }
            return (Status("unavailable", "This tool is not available on this computer."), null);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException && !stop.IsCancellationRequested)
        {
            return (Status("timeout", "The tool did not answer in time: nothing was found or done."), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (Status("error", "The tool failed: nothing was found or done."), null);
        }
    }

    /// <summary>
    /// Answers a realtime tool call (every tool but the screenshot ones and the analysis): runs it,
    /// gives the call its output, sends a returned image as a panel image and asks for the response
    /// that continues the turn. A call that went stale meanwhile is answered "cancelled".
    /// </summary>
    private async Task LibraryToolAsync(string callId, ScreenshotOrigin origin, CancellationToken token, string arguments, string tool)
    {
        var clock = Stopwatch.StartNew();
        RtTrace(VoiceTraceEvent.LibrarySearchRequested, null, origin.Response.ResponseId, VoiceTraceReason.Tool, new VoiceTraceMetrics(Tool: tool));
        (string Result, PanelVisionResult? Image) done = ("{\"status\":\"cancelled\"}", null);
        try { done = await RunToolAsync(tool, arguments, origin.Turn, token); }
        catch (OperationCanceledException) { }
        lock (_rtGate)
        {
            if (!ScreenshotIsCurrent(origin, token))
            {
                TraceStale(VoiceTraceReason.Tool, origin.Response, null);
                if (ReferenceEquals(origin.Outgoing, _rtOut)) ScreenshotOutput(callId, "{\"status\":\"cancelled\"}");
                return;
            }
            origin.Turn.Tools.Add(ToolUse(tool, arguments, Status(done.Result), done.Result, clock.ElapsedMilliseconds));
            origin.Turn.Evidence.Add(done.Result);
            ScreenshotOutput(callId, done.Result);
            if (done.Image is { } image) SendPanelImage(image, tool == "view_technical_panel");
            _rtToolContinuation = origin.Turn;
            _rtCreateWanted = true;
        }
        RtTrace(VoiceTraceEvent.LibrarySearchResult, null, origin.Response.ResponseId, VoiceTraceReason.Tool,
            new VoiceTraceMetrics(Tool: tool, ToolStatus: Status(done.Result)));
        CreateResponseIfReady();
    }

    /// <summary>
    /// Runs (or, with new words from the technician, reruns) an analysis within ReasoningTimeout and
    /// leaves its result for TryDeliverAnalysis. An analysis ended meanwhile keeps no result.
    /// </summary>
    private async Task RunAnalysisAsync(Analysis a)
    {
        var stop = a.Stop.Token;
        string result;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
            limit.CancelAfter(ReasoningTimeout);
            result = await ReasonAsync(a, limit.Token);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            result = Status("timeout", "The technical analysis did not finish in time.");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or IOException or InvalidOperationException)
        {
            result = Status("reasoning-error", "The technical analysis failed.");
        }
        lock (_rtGate)
        {
            if (a.Ended) return;
            a.Running = false;
            a.Result = result;
        }
        ReportUnresolvedSearches(a);
        CreateResponseIfReady();
    }

    /// <summary>
    /// The reasoning loop: the first run builds the input (earlier exchanges, the request with the
    /// case and the technician's words, KIRA's brief, the consented screenshot); a rerun adds the
    /// technician's new words. Each round posts the whole input to /reason, keeps its output, runs
    /// the tools it calls and adds their outputs, until a round answers with a message.
    /// </summary>
    private async Task<string> ReasonAsync(Analysis a, CancellationToken stop)
    {
        var input = a.Input;
        if (input is null)
        {
            a.Input = input = [];
            a.Limit = ReasoningRounds;
            a.Model ??= ReasoningDefaultModel;
            var brief = PrefetchBriefAsync(a, a.Request, stop);
            lock (_rtGate)
                foreach (var item in HistoryItems(_rtExchanges)) input.Add(item!.DeepClone());
            a.Context = CaseContextText?.Invoke() ?? "";
            a.Technician = await InitialWordsAsync(a, stop) ?? "";
            input.Add(UserMessage("Technical request: " + a.Request
                + (a.Technician.Length > 0 ? "\nThe technician's own words: " + a.Technician : "")
                + (a.Context.Length > 0 ? "\nActive case: " + a.Context : "")));
            string? prefetched = null;
            try { prefetched = await brief.WaitAsync(BriefWait, stop); }
            catch (TimeoutException) { }
            TakeBrief(a, prefetched, input);
            if (a.Capture is { } shown) await AttachCaptureAsync(a, shown, input, stop);
        }
        else if (await TakeAddedAsync(a, stop) is { Count: > 0 } added)
            input.Add(UserMessage("The technician added, while you worked: " + string.Join(" ", added)
                + "\nTake it into account and answer again."));
        var tools = ReasoningTools();
        while (a.Rounds < a.Limit || AllowExtraRound(a))
        {
            a.Rounds++;
            JsonObject reply;
            using (var call = Request(HttpMethod.Post, $"sessions/{_session}/reason"))
            {
                call.Content = JsonContent.Create(new { input, tools, model = a.Model });
                using var response = await _http.SendAsync(call, stop);
                if (!response.IsSuccessStatusCode)
                {
                    VoiceFailure? failure = null;
                    try { failure = await response.Content.ReadFromJsonAsync<VoiceFailure>(stop); }
                    catch (JsonException) { }
                    // The model was refused: the fallback model gets the same round once.
                    if (failure?.Error == "reasoning-model" && TrySwitchModel(a, input, failure.Error)) { a.Rounds--; continue; }
                    return (int)response.StatusCode == 501
                        ? Status("unavailable", "The technical analysis is not available.")
                        : Status("reasoning-error", "The technical analysis failed.");
                }
                reply = await response.Content.ReadFromJsonAsync<JsonObject>(stop) ?? throw new InvalidDataException("reasoning-response");
            }
            ReasoningUsage?.Invoke(new JsonObject
            {
                ["id"] = reply["id"]?.DeepClone(),
                ["model"] = reply["model"]?.DeepClone(),
                ["status"] = reply["status"]?.DeepClone(),
                ["usage"] = reply["usage"]?.DeepClone(),
                ["web_search_calls"] = 0
            });
            var calls = new List<JsonObject>();
            var answer = new StringBuilder();
            foreach (var item in (reply["output"] as JsonArray ?? []).OfType<JsonObject>())
            {
                input.Add(item.DeepClone());
                var type = item["type"]?.GetValue<string>();
                if (type == "function_call") calls.Add(item);
                else if (type == "message")
                    foreach (var part in (item["content"] as JsonArray ?? []).OfType<JsonObject>())
                        if (part["type"]?.GetValue<string>() == "output_text") answer.Append(part["text"]?.GetValue<string>());
            }
            var names = calls.Select(c => c["name"]?.GetValue<string>() ?? "").ToList();
            AnalysisTrace(VoiceTraceEvent.AnalysisRound, a, null, new VoiceTraceMetrics(Round: a.Rounds, Model: a.Model, Tools: string.Join(",", names)));
            if (calls.Count == 0)
                return answer.ToString().Trim() is { Length: > 0 } said
                    ? JsonSerializer.Serialize(new { status = "ok", answer_to_speak = said })
                    : Status("reasoning-error", "The technical analysis gave no answer.");
            NoteActivity(a, names);
            // Independent calls of one round run together; their outputs go back in call order.
            var results = await Task.WhenAll(calls.Select((c, i) => names[i] == "search_web"
                ? WebResultAsync(c)
                : RunToolAsync(names[i], c["arguments"]?.GetValue<string>() ?? "", a.Turn, stop)));
            async Task<(string, PanelVisionResult?)> WebResultAsync(JsonObject c) =>
                (await WebSearchToolAsync(a, c["arguments"]?.GetValue<string>() ?? "", a.Used.Contains("search_library"), stop), null);
            for (int i = 0; i < calls.Count; i++)
            {
                var (output, image) = results[i];
                NoteLibraryUse(a, names[i], calls[i]["arguments"]?.GetValue<string>() ?? "", output);
                a.Used.Add(names[i]);
                a.Evidence.Add(output);
                input.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = calls[i]["call_id"]?.DeepClone(), ["output"] = output });
                AnalysisTrace(VoiceTraceEvent.AnalysisTool, a, VoiceTraceReason.Tool, new VoiceTraceMetrics(Tool: names[i], ToolStatus: Status(output)));
                if (image is null) continue;
                // A tool output carries no image: the view follows as a message of its own.
                var id = ViewId(image.Json) ?? Guid.NewGuid().ToString("N");
                a.Vision.Add(id, image);
                a.Patient = id;
                await AttachPanelAsync(a, input, stop);
            }
        }
        return Status("timeout", "The technical analysis used up its rounds without an answer.");
    }

    private static JsonObject UserMessage(string text) => new()
    {
        ["type"] = "message", ["role"] = "user",
        ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = text }),
    };

    /// <summary>The panel views and case photos an analysis was shown, by view or photo id.</summary>
    private sealed class Views
    {
        private readonly Dictionary<string, PanelVisionResult> _shown = [];
        public void Add(string id, PanelVisionResult view) => _shown[id] = view;
        public PanelVisionResult? View(string? id) => id is not null && _shown.TryGetValue(id, out var view) ? view : null;
    }
}
