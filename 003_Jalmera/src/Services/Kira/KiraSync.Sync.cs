using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalmera.Services.Kira;

public sealed partial class KiraSync
{
    private static readonly JsonSerializerOptions Json = LocalJson.Options;

    // A fault code as printed: one to four digits, a dash, one or two digits ("84-02", "7 - 5").
    private static readonly Regex CodeShape = new(@"^\s*(\d{1,4})\s*-\s*(\d{1,2})\s*$", RegexOptions.CultureInvariant);
    // The code a procedure step is kept under, as NormalizeCode writes it.
    private static readonly Regex WorkProcedure = new(@"^\d{1,4}-\d{2}$", RegexOptions.CultureInvariant);

    // The statuses each kind of case work may take, as the record_case_work tool lists them.
    private static readonly IReadOnlyDictionary<string, string[]> WorkStatuses = new Dictionary<string, string[]>
    {
        ["symptom"] = ["recorded", "retracted"],
        ["code"] = ["recorded", "retracted"],
        ["measurement"] = ["recorded", "retracted"],
        ["test"] = ["planned", "done", "not_possible", "retracted"],
        ["hypothesis"] = ["open", "ruled_out", "confirmed_by_repair", "retracted"],
        ["pending"] = ["open", "done", "cancelled"],
        ["repair"] = ["pending_verification", "resolved", "not_resolved", "retracted"],
    };

    // Visible markers only: a sentence, a doubt, a finished job, a fault code.
    private static readonly Regex Sentences = new(@"[^.!?\r\n]+[.!?]*", RegexOptions.CultureInvariant);
    private static readonly Regex Doubt = new(@"\b(?:creo|quiz[aá]s?|tal vez|puede ser|posiblemente|probablemente|sospecho|parece|maybe|might|probably|possibly|i think|suspect|could be|seems)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Done = new(@"\b(?:cambi[eé]|reemplac[eé]|repar[eé]|arregl[eé]|limpi[eé]|ajust[eé]|med[ií]|se cambi[oó]|replaced|repaired|fixed|changed|cleaned|adjusted|measured)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Codes = new(@"\b(?:SPN\s*\d{1,6}|FMI\s*\d{1,2}|[PBCU][0-9][0-9A-F]{3}|\d{1,4}\s*-\s*\d{1,2})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Without a recorded vehicle, records older than this may be about another truck.</summary>
    private static readonly TimeSpan SameTruckWindow = TimeSpan.FromHours(12);

    private static readonly string ClientVersion = "Jalmera " + (typeof(KiraSync).Assembly.GetName().Version?.ToString() ?? "?");

    /// <summary>A case is shared once the server has confirmed it: its photos and turns need its row first.</summary>
    private bool CanShare(CaseFile file)
    {
        lock (_stateGate) return State.Cases.ContainsKey(file.Id);
    }

    private bool CanShareTurn(KiraTurn turn)
    {
        lock (_stateGate) return State.Cases.ContainsKey(turn.CaseId);
    }

    /// <summary>Runs one item of a sync. A failure is counted by the caller, backs the item off in
    /// State.Retries and leaves the rest of the sync going; an item still backing off is skipped.
    /// Offline, timeouts, refused access and a lost session end the whole sync.</summary>
    private async Task<bool?> RetryAsync(string key, Func<Task> action)
    {
        lock (_stateGate)
            if (State.Retries.TryGetValue(key, out var waiting) && waiting.Next > _clock()) return null;
        try
        {
            await action();
            lock (_stateGate) if (State.Retries.Remove(key)) SaveState();
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException
            && !(e is KiraException k && (k.Code is "offline" or "signed-out" || k.IsTimeout || k.Code.StartsWith("kira-access-"))))
        {
            lock (_stateGate)
            {
                var retry = State.Retries.GetValueOrDefault(key) ?? new KiraRetry();
                retry.Attempts++;
                // 30 s, doubling, at most an hour.
                retry.Next = _clock().AddSeconds(Math.Min(3600, 30 << Math.Min(retry.Attempts - 1, 7)));
                retry.Error = e is KiraException kira ? $"{kira.Status}:{kira.Code}" : e.GetType().Name + ": " + e.Message;
                State.Retries[key] = retry;
                SaveState();
            }
            Log("retry", key, State.Retries[key].Error);
            return false;
        }
    }

    /// <summary>Brings in the cases and photos made on the workshop's other computers. Cases this
    /// computer already has stay as they are here; what is pulled is recorded as synced, so it is
    /// never sent back.</summary>
    private async Task<(int Cases, int Photos)> PullAsync(KiraClient client, string access, Guid workshop, CancellationToken token)
    {
        int cases = 0, photos = 0;
        var rows = await client.SelectAsync($"diagnostics?workshop_id=eq.{workshop}&select=id,description,notes,truck,closed_at,created_at,modified_at", access, token);
        foreach (var row in rows.AsArray().OfType<JsonObject>())
        {
            var id = row["id"]!.GetValue<Guid>();
            if (_cases.Exists(id)) continue;
            var remote = new CaseFile
            {
                Id = id,
                Description = row["description"]?.GetValue<string>() ?? "",
                Notes = row["notes"]?.GetValue<string>() ?? "",
                Truck = row["truck"]?.Deserialize<TruckData>(Json) ?? new TruckData(),
                ClosedAt = Dat(row["closed_at"]),
                CreatedAt = Dat(row["created_at"]) ?? _clock(),
                ModifiedAt = Dat(row["modified_at"]) ?? _clock(),
            };
            CaseFile file;
            // A case this computer cannot keep (no description) stays on the server.
            try { file = _cases.Adopt(remote); }
            catch (InvalidDataException e) { Log("pull-case", id.ToString(), e.Message); continue; }
            lock (_stateGate) { State.Cases[id] = file.ModifiedAt; SaveState(); }
            cases++;
            Log("pull-case", id.ToString(), "ok");
        }
        var assets = await client.SelectAsync($"photos?workshop_id=eq.{workshop}&select=id,diagnostic_id,kind,storage_path,original_name,sha256,received_at,rotation,removed", access, token);
        foreach (var row in assets.AsArray().OfType<JsonObject>())
        {
            var id = row["id"]!.GetValue<Guid>();
            var caseId = row["diagnostic_id"]!.GetValue<Guid>();
            if (row["removed"]?.GetValue<bool>() == true || !_cases.Exists(caseId) || _cases.Read(caseId).Assets.Any(a => a.Id == id)) continue;
            var path = row["storage_path"]!.GetValue<string>();
            try
            {
                var asset = _cases.AdoptAsset(caseId, new CaseAsset
                {
                    Id = id, CaseId = caseId, Kind = row["kind"]?.GetValue<string>() ?? "photo",
                    OriginalName = row["original_name"]?.GetValue<string>() ?? "",
                    Sha256 = row["sha256"]!.GetValue<string>(), ReceivedAt = Dat(row["received_at"]) ?? _clock(),
                    Rotation = row["rotation"]?.GetValue<int>() ?? 0,
                }, Path.GetExtension(path), await client.DownloadAsync(path, access, token));
                lock (_stateGate) { State.Photos[id] = Fingerprint(asset); State.Uploaded.Add(id); SaveState(); }
                photos++;
                Log("pull-photo", id.ToString(), "ok");
            }
            // A photo whose bytes do not match what KIRA announced is left on the server.
            catch (InvalidDataException e) { Log("pull-photo", id.ToString(), e.Message); }
        }
        return (cases, photos);
    }

    /// <summary>Cancels at the end of the paid period; KIRA first checks the account's email.</summary>
    public async Task<(string State, DateTimeOffset? End)> CancelAsync(string email, CancellationToken token = default)
    {
        var reply = await Client().BillingAsync("cancel", new JsonObject { ["email"] = (email ?? "").Trim() }, await SessionAsync(token), token);
        var status = reply["status"]?.GetValue<string>() ?? "error";
        Log("cancel", null, status);
        return (status, Dat(reply["ends_at"]));
    }

    private static DateTimeOffset? Dat(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var text) && DateTimeOffset.TryParse(text,
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : null;

    /// <summary>A tool answer: its status word, a message for the model and any extra fields.</summary>
    private static string Outcome(string status, string message, JsonObject? extra = null)
    {
        var outcome = new JsonObject { ["status"] = status, ["message"] = message };
        foreach (var (key, value) in extra ?? []) outcome[key] = value?.DeepClone();
        return outcome.ToJsonString();
    }
}
