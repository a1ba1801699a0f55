/*
 * Runs the reasoning analysis's side work against the backend session. It answers the
 * internet-search tool from a local cache or the backend, switches once to a fallback model after
 * a failure, and adds panel views, photo lists and consented screenshots, with their crops, to the
 * analysis input as user messages. It also posts typed text into the open Realtime conversation,
 * under _rtGate, and queues token-usage reports. QueueUsage starts each report without awaiting it
 * and keeps the task in _usagePending under _usageGate, so that FlushUsageAsync can wait for the
 * reports still pending.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Jalmera.Platform;
using Jalmera.Services;

namespace Jalmera.Voice;

/// <summary>
/// Voice assistant backed by the backend, which relays the OpenAI Realtime conversation;
/// the case analysis, its internet search and its usage reports go through the backend session.
/// </summary>
public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
    /// <summary>
    /// Returns the tool's JSON reply as a string. The checks run in order: availability, then
    /// library-first, then the per-analysis limit, then the local query filter, and only after all
    /// of them is a search counted and possibly sent.
    /// </summary>
    private async Task<string> WebSearchToolAsync(Analysis a, string arguments, bool searchedLibrary, CancellationToken stop)
    {
        WebSearchCache? cache = WebCache;
        // Both the cache and an open backend session are required, because a cache miss has to
        // reach the backend.
        if (cache is null || _session is not { } session) return Status("unavailable", "Internet search is not available on this computer.");
        if (!searchedLibrary) return Status("library-first", "Search the library with search_library first; use search_web only if it does not give the evidence.");
        // Two searches per analysis: with WebSearches at 2, the third call returns "limit". The
        // counter rises only later, once a filtered query remains, so refused or private-only
        // calls do not use up the allowance.
        if (a.WebSearches >= 2) return Status("limit", "The internet searches of this analysis are used up: answer with the evidence you have.");
        string? query = null;
        // Unparsable arguments, or a missing or non-string "query", leave query null, and it is
        // passed to the filter as such.
        try { using var doc = JsonDocument.Parse(arguments); if (doc.RootElement.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String) query = q.GetString(); }
        catch (JsonException) { }
        // Every query is cleaned on this computer before it can reach the backend:
        // nothing specific to the case or to the business may leave the workshop.
        WebQueryFilter.Result clean = WebQueryFilter.Clean(query, WebPrivateTerms?.Invoke());
        string? sent = clean.Query;
        // The filter left no query, so nothing leaves the computer and the limit counter is
        // untouched.
        if (sent is null) return Status("private-only", "After removing private data nothing technical was left to search; nothing was sent. Search with technical terms only.");
        // Counted before the cache lookup and the request, so cache hits and failed backend calls
        // each use up one of the two searches.
        a.WebSearches++;
        // Cache entries are keyed by workshop and by the filtered query, so the same text searched
        // for another workshop is a separate entry.
        string workshop = WebWorkshop?.Invoke() ?? "local";
        bool cached = true;
        // A cache hit skips the backend call and the usage report, and the reply is marked cached.
        JsonObject? record = cache.Find(workshop, sent);
        if (record is null)
        {
            cached = false;
            JsonObject answer;
            try
            {
                using var call = Request(HttpMethod.Post, $"sessions/{session}/web-search");
                call.Content = JsonContent.Create(new JsonObject { ["query"] = sent });
                // WaitAsync adds a 70-second ceiling that throws TimeoutException, which the
                // filter below turns into an "error" reply.
                using var response = await _http.SendAsync(call, stop).WaitAsync(TimeSpan.FromSeconds(70), stop);
                // 422 is the backend's own refusal of private data, reported apart from other
                // failures.
                if (response.StatusCode == HttpStatusCode.UnprocessableEntity) return Status("private-data", "The query was refused because it still held private data; nothing was sent. Search with technical terms only.");
                if (!response.IsSuccessStatusCode) return Status("error", "The internet search did not complete: nothing was found or concluded from internet.");
                // A null JSON body becomes InvalidDataException, so it ends in the same "error"
                // reply.
                answer = await response.Content.ReadFromJsonAsync<JsonObject>(stop)
                         ?? throw new InvalidDataException("web-search-response");
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException
                                      or InvalidDataException or NotSupportedException
                                      || ex is TaskCanceledException && !stop.IsCancellationRequested)
            {
                // A TaskCanceledException counts as a failed search only when stop was not
                // requested; a real cancellation propagates to the caller.
                return Status("error", "The internet search did not complete: nothing was found or concluded from internet.");
            }
            // Cost is reported only for fresh backend answers. Nodes are DeepCloned because a
            // JsonNode can have only one parent, and web_search_calls defaults to 1 when the
            // backend omits it.
            ReasoningUsage?.Invoke(new JsonObject
            {
                ["id"] = answer["id"]?.DeepClone(),
                ["model"] = answer["model"]?.DeepClone(),
                ["status"] = answer["status"]?.DeepClone(),
                ["usage"] = answer["usage"]?.DeepClone(),
                ["web_search_calls"] = answer["web_search_calls"]?.DeepClone() ?? JsonValue.Create(1)
            });
            // The reply is built from the stored record, not from the raw answer. Its status is
            // "ok" only when "sources" is a non-empty array; a missing or non-array value gives
            // "no-sources".
            record = cache.Store(workshop, sent, answer);
        }
        // The result is always marked as internet information, apart from the library's
        // evidence, and never drives pins or cavities.
        return new JsonObject
        {
            ["status"] = ((record["sources"] as JsonArray)?.Count > 0 ? "ok" : "no-sources"),
            ["source"] = "internet",
            ["validated"] = false,
            ["cached"] = cached,
            ["fetched_at"] = record["fetched_at"]?.DeepClone(),
            ["query_sent"] = sent,
            ["removed"] = new JsonArray(clean.Removed.Select(r => (JsonNode)r).ToArray()),
            ["summary"] = record["summary"]?.DeepClone(),
            ["sources"] = record["sources"]?.DeepClone(),
            ["note"] = "Internet information, NOT validated by the workshop library: say so and name the site; never mark pins or cavities from it."
        }.ToJsonString();
    }

    /// <summary>
    /// After a runtime failure the analysis switches to the configured fallback model once
    /// and the switch is traced.
    /// </summary>
    private bool TrySwitchModel(Analysis a, JsonArray input, string why)
    {
        // The active model is the analysis's own or, when it has none yet, the default.
        string active = a.Model ?? ReasoningDefaultModel;
        string? fallback = ReasoningFallbackModel;
        // Only one switch per analysis. With default A and fallback B, the first failure moves to
        // B and any later failure returns false; a fallback equal to the active model never
        // switches.
        if (fallback is null || fallback == active || a.Switches >= 1) return false;
        a.Switches++;
        // The loop below walks backwards, so RemoveAt does not shift items that are still to be
        // visited.
        a.Model = fallback;
        // Left-over summaries of the old model do not belong to the new one's conversation.
        for (int i = input.Count - 1; i >= 0; i--)
            if (input[i]?["type"]?.GetValue<string>() == "reasoning") input.RemoveAt(i);
        // Traced as a failed stop of the old run, carrying the failure reason and the new model.
        AnalysisTrace(VoiceTraceEvent.AgentStop, a, VoiceTraceReason.Failed, new VoiceTraceMetrics { Round = a.Rounds, ErrorCode = why, Model = fallback });
        return true;
    }

    /// <summary>
    /// Attaches the panel view currently shown to the analysis, when it has an image.
    /// </summary>
    private async Task AttachPanelAsync(Analysis a, JsonArray input, CancellationToken stop)
    {
        // View may give null, and an image is attached only when GetImageAsync reports success.
        PanelVisionResult? shown = a.Vision.View(a.Patient);
        if (shown is not null && await shown.GetImageAsync(stop))
        {
            // No photo list is passed here, so only the view's message is added.
            await AttachCasePhotoAsync(a, input, shown, null, stop);
        }
    }

    /// <summary>
    /// Adds the optional photo list before the view, then a single user message pairing the
    /// instruction text with the PNG at high detail, then logs what local OCR reads from that PNG.
    /// </summary>
    private async Task AttachCasePhotoAsync(Analysis a, JsonArray input,
        PanelVisionResult shown, string? photos, CancellationToken stop)
    {
        AddPhotoList(input, photos);
        input.Add(new JsonObject
        {
            ["type"] = "message",
            ["role"] = "user",
            ["content"] = new JsonArray
            {
                new JsonObject
                {
                    // The caption is appended directly after the opening words, so any spacing has
                    // to come from the caption itself.
                    ["type"] = "input_text",
                    ["text"] = "The case (what she is working on now)" + shown.Caption +
                               ": ground your cavities, pins and reply in what this shows " +
                               "— its contour, its wires, its gaps and its numbers read at " +
                               "full resolution below, where they are worked out — and mark " +
                               "every pin this view originated (PinInput origin GuiderView, or " +
                               "its crops) with its own number: to bring it back here (look_at_case " +
                               "with the number) or to read it again at full size (view_case_photo " +
                               "with the modules_photo_id) whenever she asks about it. If the phrase, a " +
                               "wire number or a label is in doubt, reopen the view at full size (view_case_photo); " +
                               "if there is still doubt, ask what she wants to reach — never substitute " +
                               "an English word for a name or a code she dictated."
                },
                new JsonObject
                {
                    ["type"] = "input_image",
                    ["image_url"] = "data:image/png;base64," + Convert.ToBase64String(shown.Bytes),
                    ["detail"] = "high"
                }
            }
        });

        // The computer's own reading of the attached view, for the log.
        string read = null!;
        // OCR only feeds the log line: on timeout or any listed failure, read stays null and the
        // log shows empty parentheses.
        try
        {
            // Ten seconds at most. Any words found are joined with single spaces; no words gives
            // the "not reading" sentence instead.
            read = await WindowsOcr.RecognizeAsync(shown.Bytes, stop).WaitAsync(TimeSpan.FromSeconds(10), stop) is { Count: > 0 } words
                ? $"In the {shown.What} just attached to the analysis I can read: " +
                  string.Join(" ", words.Select(w => w.Text)) + "."
                : $"I am not reading any numbers or labels in the {shown.What} just attached to the analysis.";
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
        }
        // Logged whether or not OCR succeeded.
        Log($"Step 2: attached the {shown.What} to the analysis and to the voice session ({read})");
    }

    /// <summary>
    /// Adds the list of the case's saved photos and screenshots to the analysis input,
    /// when there are any.
    /// </summary>
    private static void AddPhotoList(JsonArray input, string? photos)
    {
        // Skipped when there is no list, or when its "count" is missing, not an integer, zero, or
        // the JSON does not parse.
        if (photos is null || PhotoCount(photos) == 0) return;
        input.Add(new JsonObject
        {
            ["type"] = "message",
            ["role"] = "user",
            ["content"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "input_text",
                    ["text"] = "Photos and screenshots of this case (list_case_photos; open one with " +
                               "view_case_photo when the question is about it): " + photos
                }
            }
        });
    }

    /// <summary>
    /// Reads the integer "count" from the photo-list JSON and falls back to 0 when it is missing or
    /// unparsable.
    /// </summary>
    private static int PhotoCount(string photos)
    {
        try
        {
            using var doc = JsonDocument.Parse(photos);
            // TryGetInt32 rejects fractions and out-of-range numbers, so "count": 2.5 gives 0.
            return doc.RootElement.TryGetProperty("count", out var c) && c.TryGetInt32(out var n)
                ? n
                : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Whether the photo id is among the listed photos, received at or after the given
    /// moment when one is given.
    /// </summary>
    private static bool ListedPhoto(string? photos, string id, DateTimeOffset? since)
        => Photos(photos).Any(p => p.Id == id && (since is null || p.Received >= since));

    /// <summary>
    /// The first photo listed at or after the moment, for a screenshot just taken.
    /// </summary>
    private static string? RecentPhotoId(string? photos, DateTimeOffset since)
        => Photos(photos).Where(p => p.Received >= since).Select(p => p.Id).FirstOrDefault();

    /// <summary>
    /// Parses the "photos" array into (id, received) pairs in list order. Entries without a
    /// photo_id string or a parsable received timestamp are dropped, and unparsable JSON gives an
    /// empty list. Because order is kept, RecentPhotoId returns the first match in list order, not
    /// the earliest one.
    /// </summary>
    private static List<(string Id, DateTimeOffset Received)> Photos(string? photos)
    {
        List<(string Id, DateTimeOffset Received)> result = new();
        if (photos is null) return result;
        try
        {
            using var doc = JsonDocument.Parse(photos);
            if (doc.RootElement.TryGetProperty("photos", out var all) && all.ValueKind == JsonValueKind.Array)
                foreach (JsonElement e in all.EnumerateArray())
                    if (e.TryGetProperty("photo_id", out var i) && i.GetString() is { } id
                        && e.TryGetProperty("received", out var r) && r.TryGetDateTimeOffset(out var time))
                        result.Add((id, time));
        }
        catch (JsonException)
        { }
        return result;
    }

    /// <summary>
    /// A consented screenshot attached to the analysis: the whole screen plus its crops at
    /// native resolution; the words read from them are gathered for the analysis.
    /// </summary>
    private async Task AttachCaptureAsync(Analysis a, EngineCapture shown, JsonArray input, CancellationToken stop)
    {
        // The screenshot becomes one user message: its description and overview at high detail,
        // then a caption and an image for each crop.
        JsonArray content = new()
        {
            new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = $"Screenshot of the technician's screen, consented and shown to the voice " +
                           $"assistant in this conversation (taken {shown.At.ToString("u")}): {shown.Json}. " +
                           "It is the screen they refer to; read codes, values and labels from it (and from " +
                           "the crops after it) instead of relying on what was retyped, and use only what the " +
                           "request needs: do not describe the rest of the screen."
            },
            new JsonObject
            {
                ["type"] = "input_image",
                ["image_url"] = "data:image/png;base64," + Convert.ToBase64String(shown.Overview),
                ["detail"] = "high"
            }
        };
        // Crops go at "original" detail so that small text keeps the native resolution of the
        // screen.
        foreach ((string caption, byte[] crop) in shown.Crops)
        {
            content.Add(new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = "Crop of that same screenshot at native resolution: " + caption
            });
            content.Add(new JsonObject
            {
                ["type"] = "input_image",
                ["image_url"] = "data:image/png;base64," + Convert.ToBase64String(crop),
                ["detail"] = "original"
            });
        }
        // One message holds everything, so the overview and the crops reach the model together.
        input.Add(new JsonObject { ["type"] = "message", ["role"] = "user", ["content"] = content });

        // ImageBytes sums the overview and every crop. Tools lists one entry per image, so two
        // crops give "overview,crop,crop".
        AnalysisTrace(VoiceTraceEvent.ScreenCaptureCompleted, a, VoiceTraceReason.Tool, new VoiceTraceMetrics
        {
            ImageBytes = shown.Overview.Length + shown.Crops.Sum(c => c.Bytes.Length),
            Tool = "screen_capture",
            ToolStatus = "attached",
            Round = 0,
            CaptureId = shown.CaptureId,
            Tools = string.Join(",", new[] { "overview" }.Concat(shown.Crops.Select(_ => "crop")))
        });
        // The overview is read first, then each crop. Each image gets its own 10-second OCR, and a
        // failure on one image skips only that image.
        foreach (byte[] image in shown.Crops.Select(c => c.Bytes).Prepend(shown.Overview))
        {
            try
            {
                IReadOnlyList<OcrWord> words = await WindowsOcr.RecognizeAsync(image, stop).WaitAsync(TimeSpan.FromSeconds(10), stop);
                // Images with no recognised words add nothing to Gathered.
                if (words.Count > 0) a.Gathered.Add(string.Join(" ", words.Select(w => w.Text)));
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
            { }
        }
    }

    /// <summary>
    /// Returns the "view_id" string, or null when it is absent, not a string, or the JSON does not
    /// parse.
    /// </summary>
    private static string? ViewId(string json)
    {
        try { using var doc = JsonDocument.Parse(json); return doc.RootElement.TryGetProperty("view_id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns [x, y, width, height] only when all four are integer numbers.
    /// {"x":10,"y":20,"width":300,"height":200} gives [10,20,300,200], while a missing key, a
    /// string or 1.5 gives null.
    /// </summary>
    private static int[]? Region(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var values = new int[4];
            string[] names = { "x", "y", "width", "height" };
            for (int i = 0; i < names.Length; i++)
                if (!doc.RootElement.TryGetProperty(names[i], out var n) || n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out values[i]))
                    return null;
            return values;
        }
        catch (JsonException) { return null; }
    }

    public event Action<string>? ReplySpoken;

    /// <summary>
    /// Sends a typed message into the Realtime conversation as a user turn and asks for a
    /// response once the one in progress has finished.
    /// </summary>
    public async Task<string> SendTypedAsync(string text, CancellationToken cancellationToken)
    {
        // Null becomes empty and surrounding whitespace is removed, so whitespace-only text
        // returns "empty".
        text = (text ?? "").Trim();
        if (text.Length == 0) return "empty";
        // Longer text is cut to its first 4000 characters and still sent.
        if (text.Length > 4000) text = text[..4000];
        // Starting is awaited, but the Realtime connection may open later, hence the polling
        // below.
        if (!IsRunning) await StartAsync(cancellationToken);
        // Polls up to 120 × 150 ms, about 18 seconds, and stops early if the session stops
        // running.
        for (var wait = 0; wait < 120 && IsRunning && !RealtimeOpen; wait++) await Task.Delay(150, cancellationToken);
        if (_paused) return "paused";
        // The status checks and the item creation happen under one lock, so the conversation state
        // cannot change between them.
        lock (_rtGate)
        {
            if (!IsRunning) return "not-ready";
            // "not-realtime" distinguishes a backend session without an active Realtime channel
            // from one not started at all.
            if (!_rtActive) return _session is null ? "not-ready" : "not-realtime";
            if (_rtStopped || _rtOut is null) return "not-ready";
            // The item id is the prefix followed by the first 22 hex digits of a new Guid.
            string itemId = "joeltyped" + Guid.NewGuid().ToString("N")[..22];
            // Recorded in _rtItems with its transcript before it is sent, all its flags already
            // set, since typed text has no audio to commit or transcribe.
            _rtItems[itemId] = new UserItem { Real = true, Committed = true, Answered = true, TranscriptDone = true, Transcript = text };
            Send(new { type = "conversation.item.create", item = new { id = itemId, type = "message", role = "user", content = new object[] { new { type = "input_text", text } } } });
            // A response that is active, being created or still playing sends the item to the next
            // turn; otherwise it joins the current one.
            bool anotherResponseActive = (_rtResponseActive || _rtResponseCreating) || (_rtPlayback is { IsCompleted: false });
            Turn turn = anotherResponseActive ? (_rtNextTurn ??= new Turn()) : (_rtTurn ??= new Turn());
            turn.Items.Add(itemId);
            // Only the wish is recorded here; CreateResponseIfReady runs after the lock is
            // released.
            _rtCreateWanted = true;
        }
        CreateResponseIfReady();
        return "ok";
    }

    /// <summary>Real Realtime conversation open (callable with the gate held too).</summary>
    private bool RealtimeOpen { get { lock (_rtGate) return _rtActive && !_rtStopped && _rtOut is not null; } }

    /// <summary>Reports a finished response's cost, when it carries one.</summary>
    private void ReportResponseUsage(JsonElement response)
    {
        // Reports are skipped without a string id or an object usage. The model comes from
        // _rtUsageModel.
        if (!response.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return;
        if (!response.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return;
        QueueUsage("response", id.GetString(), _rtUsageModel, usage);
    }

    /// <summary>
    /// Reports a finished transcription's cost under the fixed transcription model.
    /// </summary>
    private void ReportTranscriptionUsage(JsonElement completed)
    {
        // Keyed by the transcribed item's id rather than by a response id.
        if (!completed.TryGetProperty("item_id", out var id) || id.ValueKind != JsonValueKind.String) return;
        if (!completed.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return;
        QueueUsage("transcription", id.GetString(), TranscriptionUsageModel, usage);
    }

    private void QueueUsage(string kind, string? id, string? model, JsonElement usage)
    {
        // Dropped without a session or a known model, since nothing could attribute the cost.
        if (_session is not { } session || model is null) return;
        // The usage is re-parsed from raw text, so the body no longer depends on the JsonDocument
        // the element came from.
        JsonObject body = new()
        {
            ["items"] = new JsonArray(new JsonObject
            {
                ["kind"] = kind,
                ["id"] = id,
                ["model"] = model,
                ["usage"] = JsonNode.Parse(usage.GetRawText())
            })
        };
        // Started without awaiting; the caller goes on while the report is sent and retried.
        Task sent = SendUsageAsync(session, body);
        lock (_usageGate)
        {
            // Finished tasks are pruned on each new report, so the list holds only reports still
            // in flight.
            _usagePending.RemoveAll(t => t.IsCompleted);
            _usagePending.Add(sent);
        }
    }

    /// <summary>Tries per usage report: after each failed one the wait doubles from 2 s.</summary>
    private const int UsageAttempts = 3;

    /// <summary>A diagnostic line for an attached trace listener.</summary>
    private static void Log(string message) => System.Diagnostics.Trace.WriteLine(message, "Jalmera.Voice");

    /// <summary>One usage batch to the session's backend record.</summary>
    private async Task SendUsageAsync(Guid session, JsonObject body)
    {
        // Up to UsageAttempts posts. The method has no cancellation token, so the retries continue
        // after the caller stops.
        for (int attempt = 1; attempt <= UsageAttempts; attempt++)
        {
            try
            {
                using var call = Request(HttpMethod.Post, $"sessions/{session}/usage");
                call.Content = JsonContent.Create(body);
                using var response = await _http.SendAsync(call);
                // 202 Accepted is treated as not yet recorded and retried; any other success code
                // ends the loop.
                if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Accepted) return; // recorded, or a duplicate
                // Client errors other than 429 are final and are not retried.
                if ((int)response.StatusCode < 500 && (int)response.StatusCode != 429) return; // will not change
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException or InvalidOperationException or FormatException) { }
            // Waits 2, 4 and then 8 seconds, including after the last attempt, before logging the
            // failure.
            await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
        }
        Log("Usage: could not report after several attempts");
    }

    /// <summary>
    /// Waits, for a bounded time, for the usage reports still queued: a short session may
    /// finish before its reports reach the backend.
    /// </summary>
    private async Task FlushUsageAsync()
    {
        // Snapshot only: a late report may still arrive afterwards.
        Task[] pending;
        // The copy is taken under the lock so that QueueUsage can keep adding while this waits.
        lock (_usageGate) pending = _usagePending.ToArray();
        // Returns when every snapshotted report has ended or after 8 seconds, whichever comes
        // first; neither wait throws here.
        if (pending.Length > 0) await Task.WhenAny(Task.WhenAll(pending), Task.Delay(TimeSpan.FromSeconds(8)));
    }
}
