/*
 * Keeps the workshop's notes in a local JSON cache, reconciles them with the remote memories
 * table, and runs owner-mode sessions plus library-search publishing. Remember, ReviewMemory,
 * EditMemory and ArchiveMemory change items under _stateGate, mark them Dirty, save the cache and
 * then raise Changed outside the lock. SyncMemoriesAsync first rebuilds the vehicle map, then
 * pushes dirty notes one item at a time through PushMemoryAsync, then overwrites clean local
 * copies from the remote rows. Owner methods share _ownerToken and _ownerExpires under _ownerGate,
 * and OwnerCommandAsync works only after OwnerLoginAsync has stored an unexpired token.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalmera.Services.Kira;

public sealed partial class KiraSync
{
    /// <summary>
    /// Creates a note, validates it and stores it locally as Dirty so the next sync pushes it;
    /// assistant-sourced notes start as "pending" review and user notes as "approved".
    /// </summary>
    public KiraMemory Remember(string scope, CaseFile? c, string content, string certainty, string source = "user")
    {
        // Only runs of spaces and tabs collapse, so "  a\t\t b  " becomes "a b" while line breaks
        // survive; the length check after it applies to the collapsed text.
        content = Regex.Replace(content ?? "", @"[ \t]+", " ").Trim();
        if (content.Length is 0 or > 4000)
            throw new InvalidDataException("memory-content");
        if (certainty is not ("fact" or "hypothesis")
            || source is not ("user" or "assistant"))
            throw new InvalidDataException("memory-kind");
        var memory = new KiraMemory
        {
            Scope = scope,
            Content = content,
            Certainty = certainty,
            Source = source,
            Review = source == "assistant" ? "pending" : "approved",
            Dirty = true,
            CreatedAt = _clock(),
            UpdatedAt = _clock()
        };
        // Workshop, case and user lookups and the duplicate check must see the same state as the
        // Add, so they all sit inside one lock.
        lock (_stateGate)
        {
            memory.WorkshopId = State.WorkshopId ?? throw new InvalidDataException("memory-no-workshop");
            switch (scope)
            {
                case "diagnostic":
                    // A diagnostic note needs a case; passing null throws instead of storing a
                    // note without a DiagnosticId.
                    memory.DiagnosticId = (c ?? throw new InvalidDataException("memory-case")).Id;
                    break;
                case "vehicle":
                    memory.Vin = NormalizeVin(c?.Truck.Vin);
                    if (memory.Vin.Length == 0)
                        throw new InvalidDataException("memory-vin");
                    // FirstOrDefault on a dictionary returns a default pair whose key is
                    // Guid.Empty when no VIN matches, so that key is treated as "unknown vehicle"
                    // and left null for SyncMemoriesAsync to resolve later.
                    memory.VehicleId = Memory.Vehicles.FirstOrDefault(v => v.Value == memory.Vin).Key is { } known && known != Guid.Empty
                        ? known : null;
                    break;
                case "user":
                    memory.UserId = State.UserId ?? throw new InvalidDataException("memory-no-user");
                    break;
                case "workshop":
                    break;
                default:
                    throw new InvalidDataException("memory-scope");
            }
            // Two notes clash when scope, case, VIN, user and Key all match; a clash throws, which
            // ProposeFromTurn relies on to drop repeated proposals quietly.
            if (Memories().Any(m => m.Scope == memory.Scope && m.DiagnosticId == memory.DiagnosticId
                                    && m.Vin == memory.Vin && m.UserId == memory.UserId && m.Key == memory.Key))
                throw new InvalidDataException("memory-duplicate");
            Memory.Items.Add(memory);
            SaveMemory();
        }
        // Raised after the lock is released so handlers never run while _stateGate is held.
        Changed?.Invoke();
        return memory;
    }

    /// <summary>
    /// Only a pending note can be reviewed; a certainty other than "fact" or "hypothesis"
    /// (including null) leaves the current one unchanged, and rejecting archives the note while its
    /// Review stays "pending".
    /// </summary>
    public void ReviewMemory(Guid id, bool approved, string? certainty = null)
        => ChangeMemory(id, m =>
        {
            if (m.Review != "pending")
                throw new InvalidDataException("memory-not-pending");
            if (certainty is "fact" or "hypothesis")
                m.Certainty = certainty;
            if (approved) m.Review = "approved";
            else m.ArchivedAt = _clock();
        });

    public void EditMemory(Guid id, string content, string certainty)
        => ChangeMemory(id, m =>
        {
            // Same normalisation and limits as Remember; validation happens before any assignment,
            // so a rejected edit leaves the note untouched.
            content = Regex.Replace(content ?? "", @"[ \t]+", " ").Trim();
            if (content.Length is 0 or > 4000)
                throw new InvalidDataException("memory-content");
            if (certainty is not ("fact" or "hypothesis"))
                throw new InvalidDataException("memory-kind");
            m.Content = content;
            m.Certainty = certainty;
        });

    public void ArchiveMemory(Guid id)
        => ChangeMemory(id, m => m.ArchivedAt = _clock());

    /// <summary>
    /// Shared path for every change to an existing note: find it by id, apply the change, then mark
    /// it Dirty and stamp UpdatedAt so PushMemoryAsync can tell whether it changed during a push.
    /// </summary>
    void ChangeMemory(Guid id, Action<KiraMemory> change)
    {
        lock (_stateGate)
        {
            var m = Memories().FirstOrDefault(m => m.Id == id)
                    ?? throw new InvalidDataException("memory-missing");
            // If the change throws, the exception leaves the lock before Dirty, UpdatedAt or the
            // save happen, and Changed is not raised.
            change(m);
            m.Dirty = true;
            m.UpdatedAt = _clock();
            SaveMemory();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Extracts at most three plainly-marked memory proposals from a completed turn.
    /// Deterministic, local and without inference: it only observes visible
    /// Spanish/English markers.
    /// </summary>
    public IReadOnlyList<KiraMemory> ProposeFromTurn(CaseFile c, string transcript, string reply)
    {
        // Transcript rows are collected before the reply row, so with the three-row cap below a
        // reply suggestion survives only when the transcript produced at most two rows.
        var rows = new List<(string Text, string Certainty)>();
        foreach (Match match in Sentences.Matches(transcript ?? ""))
        {
            var sentence = match.Value.Trim();
            int length = sentence.Length;
            // Sentences shorter than PanelResults, longer than 300 characters, or ending in a
            // question mark are never proposed.
            if (length < PanelResults || length > 300 || sentence.EndsWith('?')) continue;
            // Doubt is checked first, so a sentence that matches both Doubt and Done becomes a
            // hypothesis, not a fact.
            if (Doubt.IsMatch(sentence)) rows.Add((sentence, "hypothesis"));
            else if (Done.IsMatch(sentence) || Codes.IsMatch(sentence)) rows.Add((sentence, "fact"));
        }
        foreach (Match match in Sentences.Matches(reply ?? ""))
        {
            var sentence = match.Value.Trim();
            int length = sentence.Length;
            if (length < PanelResults || length > 300 || sentence.EndsWith('?')) continue;
            // From the reply, only the first qualifying sentence is kept, and it is always a
            // hypothesis with a prefix marking it as the assistant's suggestion.
            if (Doubt.IsMatch(sentence) || Codes.IsMatch(sentence))
            {
                rows.Add(("KIRA sugirió: " + sentence, "hypothesis"));
                break;
            }
        }
        var proposed = new List<KiraMemory>();
        // The cap applies before Remember, so a row that fails (for example as a duplicate) is not
        // replaced by a later one; three rows with one duplicate yield two notes.
        foreach (var row in rows.Take(3))
        {
            try
            {
                // Passing "assistant" makes every proposal start as pending review.
                proposed.Add(Remember("diagnostic", c, row.Text, row.Certainty,
                    "assistant"));
            }
            catch (InvalidDataException)
            {
                // No workshop, no case or a duplicate is deliberately not an error here.
            }
        }
        return proposed;
    }

    async Task SyncMemoriesAsync(KiraClient client, string access, Guid workshop,
        Func<string, Func<Task>, Task<bool>> item, CancellationToken token)
    {
        // The vehicle map is rebuilt first because vehicle-scoped notes cannot be pushed until
        // their VIN resolves to a remote vehicle id.
        var vehicleRows = await client.SelectAsync($"vehicles?workshop_id=eq.{workshop}&select=id,vin", access, token);
        lock (_stateGate)
        {
            // Rows without a VIN are dropped, and every stored VIN goes through NormalizeVin so it
            // compares equal to the VINs stored by Remember.
            Memory.Vehicles = vehicleRows.AsArray()
                .Where(v => v?["vin"] is not null)
                .ToDictionary(v => v!["id"]!.GetValue<Guid>(), v => NormalizeVin(v!["vin"]!.GetValue<string>()));
            // Only vehicle notes still lacking an id are resolved here; the Guid.Empty check has
            // the same no-match meaning as in Remember.
            foreach (var m in Memory.Items.Where(m => m.Scope == "vehicle" && m.VehicleId is null))
                m.VehicleId = Memory.Vehicles.FirstOrDefault(v => v.Value == m.Vin).Key is { } id && id != Guid.Empty ? id : null;
            SaveMemory();
        }
        KiraMemory[] dirty;
        // A snapshot is taken so the pushes below can await without holding the lock or iterating
        // a list other threads may change.
        lock (_stateGate) dirty = Memory.Items.Where(m => m.Dirty && m.WorkshopId == workshop).ToArray();
        foreach (var m in dirty)
        {
            // Diagnostic notes whose case is not in State.Cases, and vehicle notes with no
            // resolved vehicle, stay dirty and are retried on a later sync.
            if ((m.Scope == "diagnostic" && !State.Cases.ContainsKey(m.DiagnosticId!.Value))
                || (m.Scope == "vehicle" && m.VehicleId is null)) continue;
            // Each push runs through the item callback under the name "memory:" plus the note id;
            // its boolean result is not used here.
            await item("memory:" + m.Id, () => PushMemoryAsync(client, access, m, token));
        }
        var remoteRows = await client.SelectAsync($"memories?workshop_id=eq.{workshop}&select=id,scope,user_id,vehicle_id,diagnostic_id,content,certainty,review_status,source,created_at,updated_at,archived_at", access, token);
        lock (_stateGate)
        {
            // Remote rows are keyed by id so the removal below and the merge loop can look them up
            // directly.
            var remote = remoteRows.AsArray().Select(r => r!).ToDictionary(r => r["id"]!.GetValue<Guid>());
            // A local mirror that was still clean when its own item ended has
            // disappeared from Kira (restore, account or scope cleanup). Keeping
            // it would confuse continuity and make the desktop surface show a
            // workshop fact that no account can see.
            Memory.Items.RemoveAll(m => m.WorkshopId == workshop && m.Remote && !m.Dirty
                                        && !remote.ContainsKey(m.Id));
            foreach (var (id, r) in remote)
            {
                // Dirty notes keep their local values here; notes that are new locally or clean
                // are overwritten field by field from the remote row.
                var local = Memory.Items.FirstOrDefault(m => m.Id == id);
                // A local edit wins until its own item pushes it.
                if (local is null || !local.Dirty)
                {
                    if (local is null)
                    {
                        local = new KiraMemory { Id = id };
                        Memory.Items.Add(local);
                    }
                    local.WorkshopId = workshop;
                    local.Scope = r["scope"]!.GetValue<string>();
                    local.Content = r["content"]!.GetValue<string>();
                    local.UserId = r["user_id"]?.GetValue<Guid>();
                    local.VehicleId = r["vehicle_id"]?.GetValue<Guid>();
                    // The VIN is not stored remotely, so it is rebuilt from the freshly loaded
                    // vehicle map, or set empty when the vehicle is unknown.
                    local.Vin = local.VehicleId is { } vehicle && Memory.Vehicles.TryGetValue(vehicle, out var vin) ? vin : "";
                    local.DiagnosticId = r["diagnostic_id"]?.GetValue<Guid>();
                    local.Certainty = r["certainty"]!.GetValue<string>();
                    local.Review = r["review_status"]!.GetValue<string>();
                    local.Source = r["source"]!.GetValue<string>();
                    local.CreatedAt = r["created_at"]!.GetValue<DateTimeOffset>();
                    local.UpdatedAt = r["updated_at"]!.GetValue<DateTimeOffset>();
                    local.ArchivedAt = r["archived_at"]?.GetValue<DateTimeOffset>();
                    // Marking the copy Remote and clean means later edits go out as patches and a
                    // later disappearance from the server removes it.
                    local.Remote = true;
                    local.Dirty = false;
                }
            }
            SaveMemory();
        }
    }

    /// <summary>
    /// Pushes one note: an insert when the note has never reached the server, then a patch where
    /// needed, and marks it clean only if nothing changed meanwhile.
    /// </summary>
    async Task PushMemoryAsync(KiraClient client, string access, KiraMemory m, CancellationToken token)
    {
        DateTimeOffset stamp;
        // UpdatedAt is captured before any await so an edit made during the requests can be
        // detected at the end.
        lock (_stateGate) stamp = m.UpdatedAt;
        if (!m.Remote)
        {
            var create = new JsonObject
            {
                ["id"] = m.Id,
                ["workshop_id"] = m.WorkshopId,
                ["scope"] = m.Scope,
                ["user_id"] = m.UserId,
                ["vehicle_id"] = m.VehicleId,
                ["diagnostic_id"] = m.DiagnosticId,
                ["content"] = m.Content,
                ["certainty"] = m.Certainty,
                ["review_status"] = m.Source == "assistant" ? "pending" : m.Review,
                ["source"] = m.Source,
                ["created_at"] = m.CreatedAt
            };
            try { await client.UpsertIgnoreAsync("memories", create, access, token); }
            catch (KiraException ex) when (ex.Code == "23505")
            {
                // A concurrent device may have inserted the same natural key while
                // this workshop was disconnected. Abandon the duplicate locally
                // rather than poisoning the whole queue forever.
                lock (_stateGate)
                {
                    Memory.Items.RemoveAll(x => x.Id == m.Id);
                    SaveMemory();
                    return;
                }
            }
        }
        var patch = new JsonObject { ["content"] = m.Content, ["certainty"] = m.Certainty, ["archived_at"] = m.ArchivedAt };
        // Review is sent only when approved, so a pending or rejected note never changes the
        // remote review status through this patch.
        if (m.Review == "approved") patch["review_status"] = "approved";
        // A new user note that is not archived is fully covered by the insert and skips the patch;
        // an assistant note approved before its first sync is inserted as pending and then patched
        // to approved.
        if (m.Remote || m.Source == "assistant" || m.ArchivedAt is not null)
            await client.PatchAsync($"memories?id=eq.{m.Id}", patch, access, token);
        // The note is marked clean only after every request has succeeded and only if it was not
        // changed meanwhile. An exception or a later edit leaves it dirty for the next sync.
        lock (_stateGate)
        {
            m.Remote = true;
            // If UpdatedAt moved while the requests ran, for example through EditMemory, the note
            // stays Dirty and the later edit goes out on the next sync.
            if (m.UpdatedAt == stamp) m.Dirty = false;
            SaveMemory();
        }
    }

    /// <summary>
    /// Reads the cache file; a missing file, or a file holding JSON null, gives an empty cache.
    /// </summary>
    KiraMemoryCache LoadMemory()
    {
        try
        {
            return File.Exists(MemoryPath)
                ? JsonSerializer.Deserialize<KiraMemoryCache>(File.ReadAllText(MemoryPath), Json) ?? new KiraMemoryCache()
                : new KiraMemoryCache();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A damaged cache is preserved beside its successor; work continues
            // with an empty memory until sync can restore the workshop list.
            try { File.Copy(MemoryPath, MemoryPath + ".damaged-" + _clock().ToString("yyyyMMddHHmmss"), true); }
            catch (IOException) { }
            return new KiraMemoryCache();
        }
    }

    void SaveMemory() => LocalJson.Save(MemoryPath, Memory);

    public bool OwnerActive
    {
        // Owner mode counts as active only with a stored token and an expiry still in the future.
        get { lock (_ownerGate) return _ownerToken is not null && _ownerExpires > _clock(); }
    }

    public DateTimeOffset? OwnerExpires
    {
        // Reading OwnerActive takes _ownerGate again inside the same lock, which works because C#
        // monitor locks are re-entrant on one thread.
        get { lock (_ownerGate) return OwnerActive ? _ownerExpires : null; }
    }

    public event Action? OwnerChanged;

    /// <summary>
    /// Opens owner mode with the workshop's owner password. The password is
    /// never stored or logged. Returns the outcome as a word.
    /// </summary>
    public async Task<string> OwnerLoginAsync(string password, CancellationToken token = default)
    {
        // Without configuration or a signed-in account, no request is made and "signed-out" is
        // returned.
        if (!Configured || !SignedIn) return "signed-out";
        var access = await SessionAsync(token);
        var result = await Client().RpcAsync("owner_login", new JsonObject
        {
            ["password"] = password,
            ["client"] = "Jalmera " + Environment.MachineName
        }, access, token) as JsonObject ?? throw new FormatException();
        // A reply without a status counts as "error"; every status word is logged, and the
        // password is not.
        var status = result["status"]?.GetValue<string>() ?? "error";
        Log("owner_login", null, "status=" + status);
        // Failures return a word plus detail, such as "wrong-password:" followed by the attempts
        // left, or "locked:" followed by the lock's end; any other status is returned as it is.
        if (status != "ok")
            return status switch
            {
                "wrong-password" => "wrong-password:" + result["attempts_left"],
                "locked" => "locked:" + result["until"],
                _ => status
            };
        // Token and expiry are written together under the same lock that OwnerActive and
        // OwnerCommandAsync read, so readers never see one without the other.
        lock (_ownerGate)
        {
            _ownerToken = result["token"]!.GetValue<string>();
            _ownerExpires = DateTimeOffset.Parse(result["expires_at"]!.GetValue<string>());
        }
        OwnerChanged?.Invoke();
        return "ok";
    }

    // Signing out of KIRA closes any open owner session first: the token must
    // not outlive the account it belongs to.
    public async Task OwnerLogoutAsync(CancellationToken token = default)
    {
        string? open;
        lock (_ownerGate) open = _ownerToken;
        // The remote close is tried only when there is a token and a session to send it with;
        // otherwise only the local token is cleared.
        if (Configured && SignedIn && open is not null)
        {
            try
            {
                var access = await SessionAsync(token);
                var closed = await Client().RpcAsync("owner_logout_current",
                    new JsonObject { ["owner_token"] = open }, access, token);
                var count = closed as JsonObject;
                Log("owner_logout", null, "closed=" + (count ?? new JsonObject()).ToJsonString());
            }
            // The desktop locks locally either way: the session still reaches
            // KIRA's expiry.
            catch { }
        }
        // The local token is cleared and OwnerChanged is raised whether or not the remote call
        // succeeded; the stale expiry stays, but OwnerActive already requires a token.
        lock (_ownerGate) _ownerToken = null;
        OwnerChanged?.Invoke();
    }

    /// <summary>
    /// Reports, without changing anything, whether this application keeps an
    /// owner session open and what KIRA says about the signed-in account.
    /// </summary>
    public async Task<string> OwnerStatusAsync(CancellationToken token)
    {
        string? open;
        DateTimeOffset until;
        lock (_ownerGate) { open = _ownerToken; until = _ownerExpires; }
        // "expired" means a token is still held but its time has passed, which OwnerCommandAsync
        // treats the same as "closed".
        string jalmera = open is null ? "closed" : until > _clock() ? "open" : "expired";
        var result = new JsonObject
        {
            ["status"] = "ok",
            // This application's own standing, distinct from KIRA's account below.
            ["jalmera_owner_mode"] = jalmera,
            ["jalmera_owner_mode_until"] = jalmera == "open" ? until.ToString("o") : null,
            ["how_to_open_in_jalmera"] = jalmera == "open" ? null :
                "In Jalmera: Mi cuenta → Entrar como propietario, typing the owner password (it is never said aloud). A session opened in the Control Center does not open it in Jalmera: each needs its own entry."
        };
        if (!Configured || !SignedIn)
        {
            result["kira_account"] = "not signed in to KIRA in Jalmera: sign in from Connection first";
            return result.ToJsonString();
        }
        try
        {
            var access = await SessionAsync(token);
            // A reply that is not a JSON object throws FormatException, which is not caught here
            // and reaches the caller.
            var status = await Client().RpcAsync("owner_status", new JsonObject(), access, token) as JsonObject
                         ?? throw new FormatException();
            result["kira_account"] = new JsonObject
            {
                ["email"] = StoredEmail(),
                ["workshop_owner"] = true,
                ["owner_password_created"] = status["password_set"]?.DeepClone(),
                // Open sessions counted in KIRA; none of them is necessarily this
                // one: each application keeps its own token.
                ["owner_sessions_open_in_kira"] = status["sessions_active"]?.DeepClone(),
                ["locked_until"] = status["locked_until"]?.DeepClone(),
                ["sms_recovery_available"] = status["sms_recovery"]?["available"]?.DeepClone()
            };
            Log("owner_status", null, "jalmera=" + jalmera + " kira_sessions=" + status["sessions_active"]);
        }
        catch (KiraException ex) when (ex.Code == "42501")
        {
            result["kira_account"] = new JsonObject
            {
                ["email"] = StoredEmail(),
                ["workshop_owner"] = false,
                ["note"] = "KIRA says this account is not a workshop owner: owner mode is not available for it."
            };
        }
        catch (KiraException ex)
        {
            // Any other KIRA error still yields a full answer, with the account part marked
            // unknown and the error code logged.
            Log("owner_status", null, "error " + ex.Code);
            result["kira_account"] = "KIRA did not answer (" + ex.Code + "): unknown";
        }
        return result.ToJsonString();
    }

    /// <summary>
    /// Carries out an owner-confirmed command on the open case through KIRA,
    /// using the open owner session.
    /// </summary>
    public async Task<string> OwnerCommandAsync(string tool, string arguments, string words, CancellationToken token)
    {
        string? open;
        DateTimeOffset until;
        lock (_ownerGate) { open = _ownerToken; until = _ownerExpires; }
        // The token and expiry are copied under the lock, then checked, so an expired session is
        // refused before any case or network work.
        if (open is null || until <= _clock()) return OwnerStatus("locked", KiraText.ReopenOwnerMode);
        if (State.CurrentCaseId is not { } caseId || !State.Cases.ContainsKey(caseId))
            return OwnerStatus("no-case", KiraText.NoOpenCase);
        var link = new JsonObject
        {
            ["diagnostic_id"] = caseId,
            ["owner_token"] = open
        };
        string endpoint;
        JsonObject body;
        switch (tool)
        {
            case "approve_diagnostic_repair":
                endpoint = "approve_diagnostic_repair";
                body = link;
                break;
            case "approved":
            case "reject":
                // The first pending note whose display text equals the spoken words, or whose
                // content contains them ignoring case, is chosen.
                var pending = Memories().FirstOrDefault(m => m.Review == "pending"
                    && (m.DisplayText == words || m.Content.Contains(words, StringComparison.OrdinalIgnoreCase)));
                // Only notes already on the server with a real id can be reviewed remotely; a
                // local-only proposal returns "not-found".
                if (pending?.Remote != true || pending.Id == Guid.Empty)
                    return OwnerStatus("not-found", KiraText.NoRemoteProposal);
                // Approval validates inside KIRA too; the remote row remains the
                // source of truth afterwards.
                endpoint = "review_memory";
                body = new JsonObject
                {
                    ["memory_id"] = pending.Id,
                    ["action"] = tool,
                    ["certainty"] = tool == "approved" && pending.Certainty is "fact" or "hypothesis"
                        ? pending.Certainty : null,
                    ["owner_token"] = open
                };
                break;
            default:
                return OwnerStatus("unsupported", KiraText.CannotPerformConfirmation);
        }
        var access = await SessionAsync(token);
        var result = await Client().RpcAsync(endpoint, body, access, token);
        var answer = result as JsonObject;
        // A reply that is not an object, or has no status, counts as "ok", and the raw result is
        // then returned as JSON.
        var done = answer?["status"]?.GetValue<string>() ?? "ok";
        Log("owner_" + tool, null, "status=" + done);
        // Mutating tools are refused by KIRA itself in a read context; handling
        // every status word here keeps the answer from invoking the command again.
        if (done is "read-mode" or "forbidden") return OwnerStatus(done, KiraText.DeniedPanelReadOnly);
        // Other failures come back prefixed, so a remote "expired" becomes "kira-expired" with the
        // generic failure message.
        if (done != "ok") return OwnerStatus("kira-" + done, KiraText.ConfirmFailed);
        return result!.ToJsonString();
    }

    static string OwnerStatus(string status, string message)
        => new JsonObject { ["status"] = status, ["message"] = message }.ToJsonString();

    /// <summary>
    /// Raised for every successful consultation.
    /// Subscriptions cross a thread boundary; unsubscribe when a panel closes.
    /// </summary>
    public event Action<LibrarySearchOutcome>? LibrarySearched;

    /// <summary>
    /// The last successful consultation, kept for a panel that mounts after
    /// the event has already been published.
    /// </summary>
    public LibrarySearchOutcome? LastLibrarySearch { get; private set; }

    /// <summary>
    /// The structured hits of <b>Jalmera's own consultation</b>.
    /// </summary>
    public async Task<LibrarySearchOutcome> SearchLibraryHitsAsync(string query, int max,
        CancellationToken token = default)
    {
        return Publish(await RemoteLibrary(query, max, token));
    }

    /// <summary>
    /// Only successful searches are stored and announced; others go back to the caller without
    /// touching LastLibrarySearch.
    /// </summary>
    private LibrarySearchOutcome Publish(LibrarySearchOutcome outcome)
    {
        if (outcome.Status == "ok")
        {
            // The stored value is set before the event fires, so a handler that reads
            // LastLibrarySearch sees this outcome.
            LastLibrarySearch = outcome;
            LibrarySearched?.Invoke(outcome);
        }
        return outcome;
    }
}
