/*
 * Keeps local cases, photos, conversation turns and case-work entries in step with a remote Kira
 * service for the chosen workshop. The constructor derives every file path from the root folder
 * and loads state and configuration, and sign-in and sign-out manage the session file whose
 * existence defines SignedIn. SyncAsync runs one sync at a time under _gate. It pushes changed
 * cases, the photos of shareable cases and queued turns, then pulls, then syncs memories and case
 * work, and records the outcome in State. State and the case-work cache are shared between UI
 * calls and a running sync, so changes to them take _stateGate. Case-work entries are validated by
 * CheckWork and pushed only once their case, photo and cited entries are on the server.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services.Kira;

public sealed partial class KiraSync : IDisposable
{
    /// <summary>
    /// Held for a whole SyncAsync run and taken with a zero timeout, so a second sync returns
    /// "busy" instead of waiting; Busy reads its count.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards State, its outbox and the case-work items; Changed is raised only after this lock is
    /// released.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly Dictionary<Guid, JsonObject> _lastBrief = [];
    private readonly object _ownerGate = new();

    /// <summary>
    /// Only builds paths under root and loads local files, with no network call. A config file that
    /// fails to read or parse leaves Config null and its message in ConfigError, so Configured is
    /// false instead of the constructor throwing.
    /// </summary>
    public KiraSync(string root, CaseStore cases, HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? clock = null)
    {
        _root = root;
        _cases = cases;
        _handler = handler;
        // The clock stamps turns, LastSync and the names of damaged-cache copies, and defaults to
        // UTC now.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _statePath = Path.Combine(root, "kira-sync.json");
        _sessionPath = Path.Combine(root, "Secrets", "kira-session.dpapi");
        _logPath = Path.Combine(root, "Diagnostics", "kira-sync.jsonl");
        _http = new HttpClient(new KiraAccess(this, handler));
        _techdata = new TechDataClient(this);
        State = LoadState();
        try { Config = KiraConfig.Load(root); }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException or IOException)
        { ConfigError = e.Message; }
    }

    public KiraConfig? Config { get; private set; }
    public string? ConfigError { get; private set; }
    public KiraSyncState State { get; private set; }
    public bool Configured => Config is not null;
    /// <summary>
    /// Read from the session file on disk rather than the in-memory session, so it holds across
    /// restarts and turns false once SignOutAsync deletes the file.
    /// </summary>
    public bool SignedIn => File.Exists(_sessionPath);
    public string? Email { get; private set; }
    public bool Busy => _gate.CurrentCount == 0;
    public event Action? Changed;

    /// <summary>
    /// Saves to disk before switching the in-memory config, so a failing save leaves the old config
    /// in place. The cached client is disposed and cleared so it is not kept with the previous
    /// settings.
    /// </summary>
    public void Configure(KiraConfig config)
    {
        KiraConfig.Save(_root, config);
        Config = config;
        ConfigError = null;
        _client?.Dispose();
        _client = null;
        Changed?.Invoke();
    }

    public async Task SignInAsync(string email, string password, CancellationToken token = default)
    {
        Keep(await Client().SignInAsync(email, password, token));
        // If no workshop ends up chosen here, SyncAsync tries again while State.WorkshopId is
        // still null.
        await ChooseWorkshopOrWaitAsync(token);
        Log("sign-in", null, "ok");
    }

    // Le choix de l'atelier ne doit pas bloquer la connexion sur un accès en retard :
    // une erreur d'accès reste signalée pendant la synchronisation suivante.
    private async Task ChooseWorkshopOrWaitAsync(CancellationToken token)
    {
        // Only KiraException codes beginning with "kira-access-" are swallowed; any other failure,
        // cancellation included, leaves SignInAsync before "sign-in" is logged.
        try { await ChooseWorkshopAsync(token); }
        catch (KiraException e) when (e.Code.StartsWith("kira-access-")) { }
    }

    public Task<bool> SignUpAsync(string email, string password, string language, CancellationToken token)
        => Client().SignUpAsync(email, password, language, token);

    public async Task SignOutAsync(CancellationToken token = default)
    {
        // The owner logout runs first. The server sign-out is attempted only when a session is
        // held in memory, and if it throws, the local session file is not deleted.
        await OwnerLogoutAsync(token);
        if (_session is not null) await Client().SignOutAsync(_session.AccessToken, token);
        _session = null;
        Email = null;
        if (File.Exists(_sessionPath)) File.Delete(_sessionPath);
        Log("sign-out", null, "ok");
        Changed?.Invoke();
    }

    public void SelectWorkshop(KiraWorkshop workshop)
    {
        lock (_stateGate)
        {
            // Choosing the current workshop again changes nothing and raises no Changed.
            if (State.WorkshopId == workshop.Id) return;
            // The new state keeps only the user, the new workshop and the outbox. Fields not
            // listed, such as Cases, Photos and LastResult, take whatever a new KiraSyncState
            // holds rather than the previous workshop's records.
            State = new KiraSyncState
            {
                UserId = State.UserId,
                WorkshopId = workshop.Id,
                WorkshopName = workshop.Name,
                Outbox = State.Outbox
            };
            SaveState();
        }
        Changed?.Invoke();
    }

    public async Task<IReadOnlyList<KiraWorkshop>> WorkshopsAsync(CancellationToken token = default)
    {
        var client = Client();
        var access = await SessionAsync(token);
        return await client.WorkshopsAsync(access, token);
    }

    public void EnqueueTurn(Guid caseId, string language, string transcript, string reply, Guid? photoId, bool usedScreenshot, string? evidence = null)
    {
        // A turn with neither transcript nor reply text is dropped without saving or raising
        // Changed.
        if (string.IsNullOrWhiteSpace(transcript) && string.IsNullOrWhiteSpace(reply)) return;
        lock (_stateGate)
        {
            // Without given evidence, a small JSON object with the transcript, the reply and a
            // "transcription" mode is stored as the evidence.
            var turn = new KiraTurn
            {
                CaseId = caseId,
                Language = language,
                Transcript = transcript,
                Reply = reply,
                PhotoId = photoId,
                UsedScreenshot = usedScreenshot,
                CreatedAt = _clock(),
                ReplayAssistant = true,
                Evidence = evidence ?? new JsonObject
                {
                    ["transcript"] = transcript,
                    ["reply"] = reply,
                    ["model_input"] = new JsonObject { ["mode"] = "transcription" }
                }.ToJsonString()
            };
            // Adding, remembering and saving happen under one lock, so the outbox snapshot taken
            // by SyncAsync either has the whole turn or none of it.
            State.Outbox.Add(turn);
            RememberTurn(turn);
            SaveState();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Sums outbox turns, unadopted cases and photos, dirty memories of the current workshop and
    /// dirty case-work entries; with no workshop selected, no memories are counted.
    /// </summary>
    public int Pending() => PendingCount() + Enumerable.Count(Memory.Items, m =>
        m.Dirty && State.WorkshopId is { } w && m.WorkshopId == w) + PendingWork();

    private int PendingCount()
    {
        int count;
        lock (_stateGate) count = State.Outbox.Count;
        foreach (var file in _cases.Search(""))
        {
            // A case counts when its recorded modification time is missing or differs, and each
            // asset whose fingerprint differs from the adopted one adds one more. For example, an
            // edited case holding one new and one adopted photo adds 2.
            if (!State.Cases.TryGetValue(file.Id, out var modified) || modified != file.ModifiedAt) count++;
            count += file.Assets.Count(a => !State.Photos.TryGetValue(a.Id, out var adopted) || adopted != Fingerprint(a));
        }
        return count;
    }

    public async Task<KiraSyncResult> SyncAsync(CancellationToken token)
    {
        if (!await _gate.WaitAsync(0, token))
            return new KiraSyncResult(0, 0, 0, 0, 0, 0, false, "busy");
        int cases = 0;
        int photos = 0;
        int messages = 0;
        int pulledCases = 0;
        int pulledPhotos = 0;
        int errors = 0;
        bool offline = false;
        string? error = null;
        // One item's failure is counted here and backs that item off; the rest of the sync goes on.
        async Task<bool> IsolateAsync(string key, Func<Task> action)
        {
            // Only an explicit false counts as an error and only true as done; any other result is
            // neither.
            var done = await RetryAsync(key, action);
            if (done == false) errors++;
            return done == true;
        }
        try
        {
            var access = await SessionAsync(token);
            // A sign-in that left no workshop gets one chosen here. If there is still none, the
            // "no-workshop" exception ends the sync and the general KiraException handler turns it
            // into the error text.
            if (State.WorkshopId is null) await ChooseWorkshopAsync(token);
            var workshop = State.WorkshopId ?? throw new KiraException("no-workshop", 0);
            var client = Client();
            // Cases are pushed first, and an unchanged ModifiedAt skips a case; each upload is
            // isolated, so one failing case does not stop the others.
            foreach (var file in _cases.Search(""))
            {
                if (State.Cases.TryGetValue(file.Id, out var modified) && modified == file.ModifiedAt) continue;
                if (await IsolateAsync("case:" + file.Id, () => UploadAsync(client, file, workshop, access, token)))
                { cases++; Log("case", file.Id.ToString(), "ok"); }
            }
            // Photos are pushed only for shareable cases, and an asset whose fingerprint matches
            // the adopted one is skipped.
            foreach (var file in _cases.Search("").Where(CanShare))
            {
                foreach (var asset in file.Assets)
                {
                    if (State.Photos.TryGetValue(asset.Id, out var adopted) && adopted == Fingerprint(asset)) continue;
                    if (await IsolateAsync("photo:" + asset.Id, () => PushPhotoAsync(client, access, workshop, file, asset, token)))
                    { photos++; Log("photo", asset.Id.ToString(), "ok"); }
                }
            }
            KiraTurn[] queued;
            // The outbox is copied under the lock, so pushes and EnqueueTurn can change the outbox
            // while the copy is walked.
            lock (_stateGate) queued = State.Outbox.ToArray();
            foreach (var turn in queued.Where(CanShareTurn))
            {
                if (await IsolateAsync("turn:" + turn.TurnId, () => PushTurnAsync(client, access, workshop, turn, token)))
                { messages++; Log("turn", turn.TurnId.ToString(), "ok"); }
            }
            (pulledCases, pulledPhotos) = await PullAsync(client, access, workshop, token);
            await SyncMemoriesAsync(client, access, workshop,
                (scope, action) => IsolateAsync(scope, action), token);
            // Case work runs last; SyncCaseWorkAsync holds back entries whose case or photo is not
            // yet in State.Cases or State.Photos.
            await SyncCaseWorkAsync(client, access, workshop,
                (scope, action) => IsolateAsync(scope, action), token);
        }
        catch (KiraException e) when (e.Code == "offline" || e.IsTimeout)
        {
            // Offline and timeout failures do not produce a "status:code" error. offline comes
            // from the tool status, and any other such failure reports "timeout".
            offline = e.ToolStatus == "offline";
            error = offline ? null : "timeout";
        }
        catch (KiraException e) { error = $"{e.Status}:{e.Code}"; }
        // Any other failure still reaches the caller, but the stored state never reads "ok" after it.
        catch (Exception e) when (e is not OperationCanceledException) { error = e.GetType().Name; throw; }
        finally
        {
            lock (_stateGate)
            {
                // Precedence is offline, then the caught error, then the per-item error count,
                // then "ok". For example, no exception and two failed items store "errors:2".
                State.LastSync = _clock();
                State.LastResult = offline ? "offline" : error ?? (errors > 0 ? $"errors:{errors}" : "ok");
                SaveState();
            }
            Log("sync", null, $"{State.LastResult} cases={cases} photos={photos} messages={messages} pulled={pulledCases}/{pulledPhotos}");
            // Released only after the result is saved, so Busy stays true until LastResult is
            // final.
            _gate.Release();
            Changed?.Invoke();
        }
        return new KiraSyncResult(cases, photos, messages, pulledCases, pulledPhotos, errors, offline, error);
    }

    // « Qu'en pense Kira » : relit le dossier tel que le serveur le voit.
    public async Task<JsonObject?> RemoteCaseStateAsync(Guid caseId, CancellationToken token)
    {
        var access = await SessionAsync(token);
        // Only a JSON object result is returned; any other shape gives null.
        return await Client().RpcAsync("kira_case_state",
            new JsonObject { ["diagnostic"] = caseId }, access, token) as JsonObject;
    }

    // Le même verdict que la base, pour refuser avant l'envoi.
    private void CheckWork(CaseWorkItem w, CaseWorkItem? previous)
    {
        // Fail always throws, so statuses is set past the first check and each later check runs
        // only when every earlier one passed.
        void Fail(string rule) => throw new ArgumentException("case-work: " + rule);
        if (!WorkStatuses.TryGetValue(w.Kind, out var statuses)) Fail("unknown kind");
        if (!statuses!.Contains(w.Status)) Fail("status " + w.Status + " is not valid for " + w.Kind);
        if (w.Source is not ("technician" or "jalmera" or "screen")) Fail("unknown source");
        // The summary must be 1 to 1000 characters; said is optional but capped at 1000.
        if (w.Summary.Length is > 1000 or 0) Fail("summary must be 1 to 1000 characters");
        if (w.Said is { Length: > 1000 }) Fail("said is too long");
        // When an existing entry is updated, its case, kind and source must match the previous
        // copy.
        if (previous is not null && (previous.Kind != w.Kind || previous.Source != w.Source || previous.CaseId != w.CaseId))
            Fail("case, kind and source of an entry never change");
        var d = w.DetailObject();
        bool Said() => !string.IsNullOrWhiteSpace(w.Said);
        // Text trims the detail field and gives "" when it is absent, so a blank field counts as
        // missing.
        string Text(string key) => d[key]?.ToString().Trim() ?? "";
        // Jalmera may only submit hypotheses, pending jobs, or tests whose status is planned or
        // retracted.
        if (w.Source == "jalmera" && !(w.Kind is "hypothesis" or "pending" || w.Kind == "test" && w.Status is "planned" or "retracted"))
            Fail("Jalmera only proposes hypotheses, pending jobs and planned tests; results come from the technician");
        // The is patterns bind before &&, so this fails a technician symptom, code, measurement or
        // repair that has no said text.
        if (w.Source == "technician" && w.Kind is "symptom" or "code" or "measurement" or "repair" && !Said())
            Fail("the technician's own words (said) are required");
        if (w.Source == "technician" && w.Kind == "test" && w.Status is "done" or "not_possible" && !Said())
            Fail("a test result needs the technician's own words (said)");
        if (w.Source == "screen" && (w.Kind is not ("code" or "measurement") || Text("capture").Length == 0))
            Fail("only codes and values are read from the screen, with the capture reference");
        // A recorded measurement needs a value of any JSON type, plus a non-blank unit and at.
        if (w.Kind == "measurement" && w.Status == "recorded" && (d["value"] is null || Text("unit").Length == 0 || Text("at").Length == 0))
            Fail("a measurement needs value, unit and where it was measured (at)");
        if (w.Kind == "test" && w.Status == "done" && Text("result").Length == 0 && Text("answer").Length == 0)
            Fail("a test done needs its result or answer");
        if (w.Kind == "test" && w.Status == "not_possible" && Text("reason").Length == 0)
            Fail("a test that cannot be done needs the reason");
        // A given procedure must match WorkProcedure, and step must read as an integer of at least
        // 1; a step of 0 fails.
        if (w.Kind == "test" && d["procedure"] is not null &&
            (!WorkProcedure.IsMatch(Text("procedure")) || d["step"] is not JsonValue s || !s.TryGetValue<int>(out var step) || step < 1))
            Fail("a procedure step needs the code (like 84-02) and the step number");
        // References are checked only against this case's entries in the local cache.
        var same = Work.Items.Where(x => x.CaseId == w.CaseId).ToDictionary(x => x.Id);
        if (w.Related.Any(r => !same.TryGetValue(r, out _))) Fail("a reference is not from this case");
        if (w.Kind == "hypothesis" && w.Status == "ruled_out" &&
            !w.Related.Any(r => same.TryGetValue(r, out var o) && o.Kind is "test" or "measurement"))
            Fail("a hypothesis is ruled out by a test or measurement of the case (related)");
        if (w.Kind == "hypothesis" && w.Status == "confirmed_by_repair" &&
            !w.Related.Any(r => same.TryGetValue(r, out var o) && o.Kind == "repair" && o.Status == "resolved"))
            Fail("a hypothesis is confirmed by a resolved repair of the case (related)");
        // A photo fails both when the case is not stored locally and when none of its assets has
        // that id.
        if (w.PhotoId is { } photo &&
            (!_cases.Exists(w.CaseId) || _cases.Read(w.CaseId).Assets.All(a => a.Id != photo)))
            Fail("the photo is not from this case");
    }

    // --- Miroir local : ce que le technicien remplit survit au redémarrage et au réseau ---

    private async Task SyncCaseWorkAsync(KiraClient client, string access, Guid workshop,
        Func<string, Func<Task>, Task<bool>> item, CancellationToken token)
    {
        // Les entrées créées sans atelier sont rangées sous l'atelier courant.
        CaseWorkItem[] left;
        lock (_stateGate)
        {
            // Entries created without a workshop are adopted by the current one first, then dirty
            // entries of this workshop are taken oldest first.
            foreach (var w in Work.Items.Where(w => w.WorkshopId == Guid.Empty)) w.WorkshopId = workshop;
            left = Work.Items.Where(w => w.Dirty && w.WorkshopId == workshop)
                .OrderBy(w => w.CreatedAt).ToArray();
        }
        var queue = left.ToList();
        var moved = true;
        // Passes repeat while the previous pass pushed something. For example, if A cites B and
        // both are dirty, pass one skips A and pushes B, which becomes Remote, and pass two pushes
        // A.
        while (moved && queue.Count > 0)
        {
            moved = false;
            foreach (var w in queue.ToArray())
            {
                // La fiche et la photo d'abord : une entrée de dossier se range sous l'une ou l'autre.
                if (!State.Cases.ContainsKey(w.CaseId)) continue;
                if (w.PhotoId is { } id && !State.Photos.ContainsKey(id)) continue;
                // Une entrée attend que celles qu'elle cite soient sur le serveur.
                bool own;
                // own is true when a cited entry is missing locally or not yet Remote.
                lock (_stateGate)
                    own = w.Related.Any(r => Work.Items.FirstOrDefault(x => x.Id == r) is not { Remote: true });
                if (own) continue;
                // The entry leaves the queue before its push, so a failed entry is not retried in
                // this sync; a later pass happens only after a successful push, which may unblock
                // entries citing it.
                queue.Remove(w);
                if (await item("case-work:" + w.Id, () => PushWorkAsync(client, access, workshop, w, token))) moved = true;
            }
        }
        // Every entry of the workshop is pulled, whatever the pushes above did.
        var body = await client.SelectAsync(
            "case_work?workshop_id=eq." + workshop +
            "&select=id,diagnostic_id,kind,status,summary,detail,source,said,related,photo_id,turn_id,created_at,source_modified_at",
            access, token);
        lock (_stateGate)
        {
            foreach (var node in body!.AsArray())
            {
                var id = node!["id"]!.GetValue<Guid>();
                var modified = node["source_modified_at"]!.GetValue<DateTimeOffset>();
                var local = Work.Items.FirstOrDefault(w => w.Id == id);
                // Unpushed local edits win, and a Remote copy already at the same or a newer
                // modification time is kept.
                if (local is { Dirty: true }) continue;
                if (local is { Remote: true } && local.ModifiedAt >= modified) continue;
                // Otherwise the server row replaces or adds the entry as Remote and clean; a
                // missing detail becomes an empty object and a missing related list an empty list.
                var take = new CaseWorkItem
                {
                    Id = id,
                    WorkshopId = workshop,
                    CaseId = node["diagnostic_id"]!.GetValue<Guid>(),
                    Kind = node["kind"]!.GetValue<string>(),
                    Status = node["status"]!.GetValue<string>(),
                    Summary = node["summary"]!.GetValue<string>(),
                    Detail = (node["detail"] as JsonObject ?? new JsonObject()).ToJsonString(),
                    Source = node["source"]!.GetValue<string>(),
                    Said = node["said"]?.GetValue<string>(),
                    Related = (node["related"] as JsonArray ?? []).Select(x => x!.GetValue<Guid>()).ToList(),
                    PhotoId = node["photo_id"]?.GetValue<Guid>(),
                    TurnId = node["turn_id"]?.GetValue<Guid>(),
                    CreatedAt = node["created_at"]!.GetValue<DateTimeOffset>(),
                    ModifiedAt = modified,
                    Remote = true,
                    Dirty = false
                };
                if (local is null) Work.Items.Add(take);
                else Work.Items[Work.Items.IndexOf(local)] = take;
            }
            // The cache is saved once after all rows are applied.
            SaveWork();
        }
    }

    private async Task PushWorkAsync(KiraClient client, string access, Guid workshop, CaseWorkItem w,
        CancellationToken token)
    {
        await client.RpcAsync("sync_case_work", new JsonObject
        {
            ["p_id"] = w.Id,
            ["p_workshop_id"] = workshop,
            ["p_diagnostic_id"] = w.CaseId,
            ["p_kind"] = w.Kind,
            ["p_status"] = w.Status,
            ["p_summary"] = w.Summary,
            ["p_detail"] = w.DetailObject(),
            ["p_source"] = w.Source,
            ["p_said"] = w.Said,
            ["p_related"] = new JsonArray(w.Related.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray()),
            ["p_photo_id"] = w.PhotoId,
            ["p_turn_id"] = w.TurnId,
            ["p_created_at"] = w.CreatedAt,
            ["p_modified_at"] = w.ModifiedAt
        }, access, token);
        lock (_stateGate)
        {
            var local = Work.Items.FirstOrDefault(x => x.Id == w.Id);
            // Dirty is cleared only if the entry was not edited during the push. An entry pushed
            // at 10:00 and edited to 10:05 meanwhile stays dirty for the next sync.
            if (local is not null && local.ModifiedAt == w.ModifiedAt) { local.Dirty = false; local.Remote = true; }
            SaveWork();
        }
        Log("case-work", w.Id.ToString(), "ok");
    }

    private int PendingWork()
    {
        // Entries without a workshop count too, because the next sync assigns them to the current
        // one.
        lock (_stateGate) return Work.Items.Count(w => w.Dirty && (w.WorkshopId == Guid.Empty || w.WorkshopId == State.WorkshopId));
    }

    private CaseWorkCache LoadWork()
    {
        // A missing file, or JSON that deserializes to null, gives an empty cache.
        try { return File.Exists(WorkPath) ? JsonSerializer.Deserialize<CaseWorkCache>(File.ReadAllText(WorkPath), Json) ?? new() : new(); }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // A timestamped copy keeps the unreadable file, since the next SaveWork writes the
            // empty cache over WorkPath. A copy from the same second is overwritten, and a failed
            // copy is ignored.
            try { File.Copy(WorkPath, WorkPath + ".damaged-" + _clock().ToString("yyyyMMddHHmmss"), true); }
            catch (IOException) { }
            return new();
        }
    }

    private void SaveWork() => LocalJson.Save(WorkPath, Work);
}
