/*
 * Pushes locally recorded photos and voice turns to the remote service, and handles session
 * refresh, persisted sync state, the event log and checks on case entries recorded by voice. A
 * photo is uploaded once and checked by downloading it again and hashing it; its metadata then
 * goes through an RPC. A turn first makes sure its conversation exists, then posts its messages
 * and evidence, and finally leaves the outbox. Sync state changes happen under _stateGate and are
 * followed by SaveState, so each finished step survives a restart. SessionAsync serializes token
 * refresh through _refreshGate, and RecordFromVoice checks the voice tool's arguments before
 * anything reaches the case.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services.Kira;

public sealed partial class KiraSync : IDisposable
{
    /// <summary>
    /// Upload and metadata are separate steps. The Uploaded set marks finished uploads, so a retry
    /// after a failed RPC skips the bytes and repeats only the metadata call.
    /// </summary>
    async Task PushPhotoAsync(KiraClient client, string access, Guid workshop, CaseFile c, CaseAsset a, CancellationToken token)
    {
        var ext = Path.GetExtension(a.FileName).ToLowerInvariant();
        // The extension is lowercased, so "IMG.JPG" gives a path ending ".jpg" and matches the
        // ContentType switch.
        var path = $"{workshop}/{c.Id}/{a.Id}{ext}";
        if (!State.Uploaded.Contains(a.Id))
        {
            var bytes = File.ReadAllBytes(_cases.OriginalPath(a));
            // Rejects a local file whose bytes no longer match the recorded hash. Hash returns
            // uppercase hex, so the comparison ignores case.
            if (!string.Equals(Hash(bytes), a.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("local-hash");
            // ContentType throws for an unsupported extension here, before any network call.
            await client.UploadAsync(path, bytes, ContentType(ext), access, token);
            // The stored object is downloaded and hashed. On a mismatch the id stays out of
            // Uploaded, so the next push uploads it again.
            var remote = await client.DownloadAsync(path, access, token);
            if (!string.Equals(Hash(remote), a.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new KiraException("remote-hash", 0);
            lock (_stateGate) { State.Uploaded.Add(a.Id); SaveState(); }
        }
        var meta = new JsonObject
        {
            ["p_id"] = a.Id, ["p_workshop_id"] = workshop, ["p_diagnostic_id"] = c.Id,
            ["p_kind"] = a.Kind, ["p_storage_path"] = path, ["p_original_name"] = a.OriginalName,
            ["p_content_type"] = ContentType(ext), ["p_size_bytes"] = new FileInfo(_cases.OriginalPath(a)).Length,
            ["p_sha256"] = a.Sha256, ["p_received_at"] = a.ReceivedAt,
            ["p_rotation"] = a.Rotation, ["p_removed"] = a.Removed
        };
        await client.RpcAsync("sync_photo", meta, access, token);
        // Recording the fingerprint in Photos is what lets PushTurnAsync attach this photo to a
        // message.
        lock (_stateGate) { State.Photos[a.Id] = Fingerprint(a); SaveState(); }
    }

    async Task PushTurnAsync(KiraClient client, string access, Guid workshop, KiraTurn turn, CancellationToken token)
    {
        // The conversation id is created and saved in NewConversations before the remote insert.
        // If the insert fails or the app stops, the retry sends the same id instead of a second
        // one.
        if (!State.Conversations.TryGetValue(turn.CaseId, out var conversation))
        {
            lock (_stateGate)
            {
                // Checked again inside the lock, so two concurrent pushes for one case share one
                // new id.
                if (!State.NewConversations.TryGetValue(turn.CaseId, out conversation))
                {
                    conversation = Guid.NewGuid();
                    State.NewConversations[turn.CaseId] = conversation;
                    SaveState();
                }
            }
            // Any language other than "en" is sent as "es".
            await client.UpsertIgnoreAsync("conversations", new JsonObject
            {
                ["id"] = conversation, ["workshop_id"] = workshop, ["diagnostic_id"] = turn.CaseId,
                ["user_id"] = _session!.UserId, ["language"] = turn.Language == "en" ? "en" : "es"
            }, access, token);
            // Only after the insert returns does the id move from pending to confirmed.
            lock (_stateGate)
            {
                State.Conversations[turn.CaseId] = conversation;
                State.NewConversations.Remove(turn.CaseId);
                SaveState();
            }
        }
        // A turn links its photo only once that photo has been pushed; otherwise photo_id is null.
        var photo = turn.PhotoId is { } p && State.Photos.ContainsKey(p) ? (Guid?)p : null;
        if (!string.IsNullOrWhiteSpace(turn.Transcript))
            await client.UpsertIgnoreAsync("messages", MessageRow("user", turn.Transcript, turn.CreatedAt), access, token);
        // The reply is stamped one millisecond after the transcript, so the assistant row sorts
        // after the user row that shares CreatedAt.
        if (!string.IsNullOrWhiteSpace(turn.Reply))
            await client.UpsertIgnoreAsync("messages", MessageRow("assistant", turn.Reply, turn.CreatedAt.AddMilliseconds(1)), access, token);
        // A 404 from the RPC is logged as not available, and the turn still completes.
        if (turn.Evidence is { } evidence)
            try
            {
                await client.RpcAsync("record_consultation", new JsonObject
                {
                    ["p_workshop_id"] = workshop, ["p_case_id"] = turn.CaseId, ["p_turn_id"] = turn.TurnId,
                    ["p_event"] = System.Text.Json.Nodes.JsonNode.Parse(evidence)
                }, access, token);
            }
            catch (KiraException ex) when (ex.Status == 404)
            {
                Log("consultation", turn.TurnId.ToString(), "not-available");
            }
        lock (_stateGate)
        {
            // Outbox removal comes last, so any earlier exception leaves the turn queued for
            // another attempt.
            State.Outbox.RemoveAll(x => x.TurnId == turn.TurnId);
            SaveState();
        }

        // Row ids come from StableId over the turn id and role, so pushing the same turn again
        // addresses the same two rows.
        JsonObject MessageRow(string role, string text, DateTimeOffset time) =>
            new JsonObject
            {
                ["id"] = client.StableId($"kira/turn/{turn.TurnId}/{role}"),
                ["workshop_id"] = workshop, ["conversation_id"] = conversation, ["diagnostic_id"] = turn.CaseId,
                ["user_id"] = _session!.UserId, ["role"] = role, ["fuente"] = role == "user" ? "voice" : "kira",
                ["kind"] = role == "assistant" ? turn.Kind : null,
                ["content"] = text, ["content_translated"] = null,
                ["input_language"] = turn.Language == "en" ? "en" : "es",
                ["audio_path"] = null, ["photo_id"] = photo, ["created_at"] = time
            };
    }

    async Task<string> SessionAsync(CancellationToken token)
    {
        // Fast path without the gate: a token with more than one minute left is reused.
        if (_session is { ExpiresAt: var expires } && expires > _clock().AddMinutes(1)) return _session.AccessToken;
        await _refreshGate.WaitAsync(token);
        try
        {
            // Checked again after waiting, because another caller may have refreshed in the
            // meantime.
            if (_session is { ExpiresAt: var fresh } && fresh > _clock().AddMinutes(1)) return _session.AccessToken;
            var stored = File.Exists(_sessionPath) ? KiraProtected.Read(_sessionPath) : null;
            if (stored is null) throw new KiraException("signed-out", 0);
            using var json = JsonDocument.Parse(stored);
            try
            {
                KiraSession next = await Client().RefreshAsync(json.RootElement.GetProperty("refresh").GetString()!, token);
                Keep(next);
            }
            catch (KiraException ex) when (ex.Status is 400 or 401 or 403)
            {
                File.Delete(_sessionPath);
                _session = null;
                Changed?.Invoke();
                throw new KiraException("signed-out", ex.Status);
            }
            return _session!.AccessToken;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    void Keep(KiraSession session)
    {
        _session = session;
        Email = session.Email;
        // Only the refresh token, email and user id are written to disk; the access token stays in
        // memory.
        KiraProtected.Write(_sessionPath, JsonSerializer.Serialize(new { refresh = session.RefreshToken, email = session.Email, userId = session.UserId }));
        lock (_stateGate)
        {
            // When a different user signs in, the uploaded set, photos and conversations are
            // discarded, but the outbox is carried over so queued turns are not lost.
            if (State.UserId != session.UserId)
                State = new KiraSyncState { UserId = session.UserId, Outbox = State.Outbox };
            SaveState();
        }
        Changed?.Invoke();
    }

    async Task ChooseWorkshopAsync(CancellationToken token)
    {
        var workshops = await Client().WorkshopsAsync(_session!.AccessToken, token);
        // Preference order: the saved workshop, then the personal one, then the first listed. An
        // empty list leaves the selection unchanged.
        var chosen = workshops.FirstOrDefault(w => State.WorkshopId is { } saved && w.Id == saved)
            ?? workshops.FirstOrDefault(w => w.Kind == "personal")
            ?? workshops.FirstOrDefault();
        if (chosen is not null) SelectWorkshop(chosen);
    }

    public string? StoredEmail()
    {
        if (Email is not null) return Email;
        try
        {
            // A missing file parses as "{}" and yields null. Read, parse and format errors also
            // yield null.
            using var json = JsonDocument.Parse(KiraProtected.Read(_sessionPath) ?? "{}");
            return json.RootElement.TryGetProperty("email", out var value) ? value.GetString() : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or FormatException or IOException) { return null; }
    }

    KiraClient Client()
    {
        if (_client is not null) return _client;
        // Created lazily once and reused; without Config, every caller gets "not-configured".
        _client = new KiraClient(Config ?? throw new KiraException("not-configured", 0), _handler);
        _client.AccessChanged += state =>
        {
            // A null state is logged as "active".
            AccessState = state;
            Log("access", null, state ?? "active");
            Changed?.Invoke();
        };
        return _client;
    }

    KiraSyncState LoadState()
    {
        try
        {
            // A missing file or a null deserialization both give a fresh state.
            return File.Exists(_statePath)
                ? JsonSerializer.Deserialize<KiraSyncState>(File.ReadAllText(_statePath), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // An unreadable file is copied aside with a 14-digit timestamp suffix before a fresh
            // state is used; a failed copy is ignored.
            try { File.Copy(_statePath, _statePath + ".damaged-" + _clock().ToString("yyyyMMddHHmmss"), true); } catch (IOException) { }
            return new();
        }
    }

    void SaveState() => LocalJson.Save(_statePath, State);
    void Log(string action, string? item, string result)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            // One JSON object per line, appended. Write failures are swallowed so logging never
            // stops a sync.
            File.AppendAllText(_logPath, JsonSerializer.Serialize(new { at = _clock(), action, item, result }) + Environment.NewLine);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// The fingerprint changes when the hash, rotation or removed flag changes. The hash is
    /// uppercased, so a change in letter case alone does not count.
    /// </summary>
    public static string Fingerprint(CaseAsset a) => $"{a.Sha256.ToUpperInvariant()}|{a.Rotation}|{a.Removed}";

    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    static string ContentType(string extension) => extension switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".bmp" => "image/bmp",
        ".gif" => "image/gif", ".tif" or ".tiff" => "image/tiff", _ => throw new InvalidDataException("image-format")
    };

    public void Dispose()
    {
        _client?.Dispose();
        _http.Dispose();
        _gate.Dispose();
        _refreshGate.Dispose();
    }

    public static string? NormalizeCode(string? code)
    {
        var match = CodeShape.Match(code ?? "");
        // Both captured groups are read as integers and the second is padded to two digits: groups
        // "021" and "5" give "21-05". A failed match gives null.
        return match.Success
            ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) + "-" +
              int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture).ToString("00", System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    void RememberBrief(Guid caseId, JsonObject brief)
    {
        // A deep copy is kept, so later edits to the caller's object do not change the stored
        // brief.
        lock (_stateGate) _lastBrief[caseId] = (JsonObject)brief.DeepClone();
    }

    public string RecordFromVoice(Guid caseId, string arguments, string said, Guid? turnId)
    {
        JsonObject args;
        // Blank arguments count as "{}". Valid JSON that is not an object is rejected like
        // malformed JSON.
        try { args = JsonNode.Parse(string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { return Outcome("invalid-arguments", "The arguments are not a JSON object."); }
        // Missing or non-string values read as "", so later checks compare against empty text.
        string Text(string key) => args[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t.Trim() : "";
        var kind = Text("kind");
        var status = Text("status");
        // The voice tool sends its line as "detail", the fields as "fields" and the supporting ids as "evidence".
        var summary = Text("summary") is { Length: > 0 } line ? line : Text("detail");
        var fields = args["fields"] as JsonObject ?? args["detail"] as JsonObject;
        var detail = (fields ?? new JsonObject()).DeepClone() as JsonObject ?? new JsonObject();
        // Ids that are not strings or do not parse as Guids are dropped silently.
        var related = (args["evidence"] as JsonArray ?? args["related"] as JsonArray ?? new JsonArray()).Select(x => x is JsonValue v && v.TryGetValue<string>(out var t) && Guid.TryParse(t, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToList();
        Guid? existing = Guid.TryParse(Text("entry_id"), out var e) ? e : null;
        var says = (said ?? "").Trim();
        // Hypotheses, pending items and planned tests may come from Jalmera alone. Any other entry
        // needs at least two characters spoken by the technician.
        bool byJalmera = kind is "hypothesis" or "pending" || (kind == "test" && status == "planned");
        try
        {
            if (existing is { } id)
            {
                var entry = CaseWork(caseId).FirstOrDefault(w => w.Id == id);
                if (entry is null) return Outcome("rejected", "That entry is not part of this case.");
                // Changes to an entry the technician owns need their words, which are stored with
                // the update.
                var technicianOwned = entry.Source == "technician";
                if (technicianOwned && says.Length < 2)
                    return Outcome("needs-technician-words", "Ask the technician to say it; their own words are recorded with the change.");
                // Fields are passed only when supplied and related ids only when non-empty, so
                // omitted parts are left as they are.
                var updated = UpdateWork(id, status, technicianOwned ? says : null,
                    fields is not null ? detail : null,
                    related.Count > 0 ? related : null, null);
                return Outcome("recorded", "Updated.", new JsonObject { ["entry_id"] = updated.Id.ToString(), ["kind"] = updated.Kind, ["entry_status"] = updated.Status });
            }
            if (!byJalmera && says.Length < 2)
                return Outcome("needs-technician-words", "Results, measurements, symptoms, codes and repairs are recorded only from what the technician says. Ask them.");
            // The catalogue answers by letter ("Código C-21", "code T-005"); the
            // number the machine shows is all the case keeps. Never guessed: a
            // letter needs the digits in the same sentence.
            if (kind == "code")
            {
                var sayCode = detail["code"]?.ToString();
                if (sayCode is null || CodeCandidates(sayCode).Count == 0)
                {
                    // Accepts a spoken "digits-digits" code not touching other digits or hyphens,
                    // and uses it only if NormalizeCode accepts it.
                    var inSaid = System.Text.RegularExpressions.Regex.Match(summary + " " + says, @"(?<![\d-])(\d{1,4}\s*-\s*\d{1,2})(?![\d-])");
                    var normalized = inSaid.Success ? NormalizeCode(inSaid.Groups[1].Value) : null;
                    if (normalized is not null) detail["code"] = normalized;
                    else
                    {
                        // Fallback: a code word, up to 12 non-digits, then 3 to 6 digits not
                        // followed by a digit, dot or comma. "falla número 1234" gives "1234",
                        // while "código 1234.5" gives nothing.
                        var fail = System.Text.RegularExpressions.Regex.Match(summary + " " + says, @"(?:c[oó]digo|code|falla|fault)\D{0,12}(?<!\d)(\d{3,6})(?![\d.,])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (fail.Success) detail["code"] = fail.Groups[1].Value;
                    }
                }
            }
            JsonObject? stepCheck = null;
            if (kind == "measurement" && status == "recorded")
            {
                // The value must appear in the technician's own words, so the
                // case never carries a number Kira invented.
                var wanted = detail["value"]?.ToString() ?? "";
                if (!NumberHeard(wanted, says))
                    return Outcome("value-not-heard", "The value " + wanted + " is not in what the technician said. Ask them to say the reading again.");
                JsonObject? brief;
                lock (_stateGate) brief = _lastBrief.GetValueOrDefault(caseId);
                // A decimal comma is accepted, so "12,5" is read as 12.5 for the step check.
                if (double.TryParse(wanted.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    stepCheck = StepCheck(brief, value, detail["unit"]?.ToString() ?? "");
            }
            // A procedure with no code candidates becomes a plain "about" note, and its step is
            // dropped, so no step rules apply.
            if (kind == "test" && detail["procedure"] is not null && CodeCandidates(detail["procedure"]!.ToString()).Count == 0)
            {
                detail["about"] = detail["procedure"]!.ToString();
                detail.Remove("procedure");
                detail.Remove("step");
            }
            if (kind == "test" && detail["procedure"] is not null)
            {
                var candidates = CodeCandidates(detail["procedure"]!.ToString());
                JsonObject? brief;
                lock (_stateGate) brief = _lastBrief.GetValueOrDefault(caseId);
                var procedures = brief?["procedures"] as JsonArray ?? new JsonArray();
                // The procedure must be one returned by the last consult, matched on normalized
                // code.
                var consulted = procedures.OfType<JsonObject>().FirstOrDefault(p => NormalizeCode(p["code"]?.ToString()) is { } a && candidates.Contains(a));
                if (consulted is null)
                    return Outcome("consult-first", "Call kira_consult first so the current step of procedure " + detail["procedure"] + " and its options are known.");
                var cited = consulted["result"]?["step"] as JsonObject;
                var current = (int?)cited?["number"]?.GetValue<int>() ?? 0;
                // A missing step number reads as 0 and is rejected the same way as a non-step
                // status.
                if (consulted["result"]?["status"]?.ToString() != "step" || current == 0)
                    return Outcome("rejected", "Procedure " + consulted["code"] + " has no step waiting for an answer.");
                // An absent step defaults to the current one; any other number is refused, so
                // steps cannot be skipped.
                if ((detail["step"] is JsonValue cv && cv.TryGetValue<int>(out var requested) ? requested : current) != current)
                    return Outcome("rejected", "The current step of " + consulted["code"] + " is step " + current + "; steps are answered in order, never skipped.");
                detail["procedure"] = consulted["code"]!.ToString();
                detail["step"] = current;
                if (status == "done")
                {
                    var options = (cited?["options"] as JsonArray ?? new JsonArray()).Select(o => o?["label"]?.ToString() ?? "").Where(l => l.Length > 0).ToArray();
                    var answer = Text("answer").Length > 0 ? Text("answer") : detail["answer"]?.ToString() ?? "";
                    // The answer is matched to the option labels ignoring case, then stored in the
                    // option's own spelling.
                    var exact = options.FirstOrDefault(l => string.Equals(l, answer.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (exact is null)
                        return Outcome("rejected", "The answer must be exactly one option of step " + current + ": " + string.Join(" | ", options) + ".", new JsonObject { ["options"] = new JsonArray(options.Select(l => (JsonNode?)l).ToArray()) });
                    detail["answer"] = exact;
                }
            }
            var record = RecordWork(caseId, kind, status, summary, detail, byJalmera ? "jalmera" : "technician", byJalmera ? null : says, related, null, turnId);
            // The brief is cleared after recording, so the next step or reading needs a fresh
            // consult.
            lock (_stateGate) _lastBrief.Remove(caseId);
            var result = new JsonObject { ["entry_id"] = record.Id.ToString(), ["kind"] = record.Kind, ["entry_status"] = record.Status, ["source"] = record.Source };
            if (stepCheck is not null) result["step_check"] = stepCheck;
            return Outcome("recorded", "Recorded in the case.", result);
        }
        catch (ArgumentException ex) { return Outcome("rejected", ex.Message); }
    }
}
