using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services.Kira;

/// <summary>KIRA's workshop API (functions/v1/kira): library, consult, teachings and diagram traces.</summary>
public sealed partial class KiraSync
{
    /// <summary>Where a search answer says what Jalmera may do next; a gap report rests on it.</summary>
    private const string UtilityRemediesField = "jalmera_next";

    // Every request carries the session's current access token, refreshed as it nears expiry.
    private readonly HttpClient _http;
    private readonly TechDataClient _techdata;
    private readonly SemaphoreSlim _consultGate = new(1, 1);
    private readonly Dictionary<string, JsonObject> _searched = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<JsonObject> _lastResults = [];

    public IReadOnlyList<int> LastSearchPages { get; private set; } = [];
    public bool LastPartsAvailable { get; private set; }

    private sealed class KiraAccess(KiraSync kira, HttpMessageHandler? inner)
        : DelegatingHandler(inner ?? new HttpClientHandler { AllowAutoRedirect = false })
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            request.Headers.Authorization = new("Bearer", await kira.SessionAsync(token));
            request.Headers.TryAddWithoutValidation("apikey", kira.Config?.PublishableKey);
            return await base.SendAsync(request, token);
        }
    }

    private string Endpoint(string path)
        => new Uri(Config?.Url ?? throw new KiraException("not-configured", 0), "functions/v1/kira/" + path).ToString();

    private string CoreApi(string path) => Endpoint("core/" + path);

    private string WorkshopApi(string path) => Endpoint($"workshops/{State.WorkshopId}/{path}");

    /// <summary>The answer, or one field of it, as JSON; any status but 2xx throws HttpRequestException.</summary>
    private async Task<string> PostJsonAsync(string endpoint, object body, CancellationToken token, string? field = null)
    {
        var (outcome, code) = await PostJsonStatusAsync(endpoint, body, token);
        if ((int)code is < 200 or > 299)
            throw new HttpRequestException($"{(int)code} {outcome["error"] ?? outcome["message"]}", null, code);
        return field is null ? outcome.ToJsonString() : outcome[field]?.ToJsonString() ?? "null";
    }

    private async Task<(JsonNode Outcome, HttpStatusCode Code)> PostJsonStatusAsync(string endpoint, object body, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(endpoint, body, token);
        var text = await response.Content.ReadAsStringAsync(token);
        JsonNode? outcome = null;
        try { outcome = JsonNode.Parse(text); } catch (JsonException) { }
        return (outcome ?? new JsonObject { ["status"] = "error", ["message"] = text }, response.StatusCode);
    }

    private static string RetrievalFailure(HttpRequestException error) => KiraToolFailure.Json(RetrievalStatus(error));

    private static string RetrievalStatus(HttpRequestException error)
        => error.StatusCode is null ? "offline" : error.StatusCode == HttpStatusCode.TooManyRequests ? "rate_limited" : "error";

    /// <summary>A failed panel read as the word the panel shows: signed-out, offline, timeout, rate_limited or error.</summary>
    private static string PanelStatus(Exception error) => error switch
    {
        KiraException { Code: "signed-out" } => "signed-out",
        KiraException k => k.ToolStatus,
        HttpRequestException h => RetrievalStatus(h),
        _ => "error",
    };

    /// <summary>The libraries the workshop may read: the ready reference hosts, of them the gated
    /// ones, at most five in GatedRank order. With none, why: library_not_ready or library_not_bought.</summary>
    private static (LibraryCandidate[] Active, string? Refusal) Licensed(IReadOnlyList<LibraryCandidate> current)
    {
        var licensed = current.Where(h => h.Status == "detected" && h.Role == "searchable_reference")
            .GroupBy(h => h.Slug).Select(g => g.First()).ToArray();
        // At most five gated libraries are searched, taken in GatedRank order.
        var active = licensed.Where(h => h.Gated).OrderBy(h => h.GatedRank).Take(5).ToArray();
        // Future providers keep working by default; techdata is excluded until its authored permission changes.
        var catalog = active
            .Where(h => h.Provider != TechDataClient.ExcludedProvider || h.Gated)
            .GroupBy(h => $"{h.Provider}\u001f{h.Slug}", StringComparer.Ordinal)
            .Select(g => g.First()).ToArray();
        return (active, catalog.Length > 0 ? null : licensed.Length > 0 ? "library_not_ready" : "library_not_bought");
    }

    private static string StringField(JsonObject node, string name)
        => node[name] is JsonValue v && v.TryGetValue<string>(out var text) ? text : "";

    /// <summary>KIRA's search over the given hosts: its answer (the headline), the top finding in a
    /// line, and the libraries KIRA offers where the workshop's own found nothing.</summary>
    private async Task<(JsonObject Headline, string? Finding, IReadOnlyList<JsonObject> Remedy)> HeadlineFindingAndRemedyAsync(
        IReadOnlyList<LibraryCandidate> hosts, string query, JsonObject? profile, CancellationToken token)
    {
        var headline = JsonNode.Parse(await PostJsonAsync(Endpoint("library/search"), new
        {
            workshop_id = State.WorkshopId, query, hosts = hosts.Select(h => h.Slug).ToArray(),
            brands = profile?["brands"], max = PanelResults,
        }, token)) as JsonObject ?? [];
        LastPartsAvailable = headline["parts_available"]?.GetValue<bool>() == true;
        var top = (headline["results"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        var finding = top is null ? null : $"{StringField(top, "document")}, page {top["page"]}";
        return (headline, finding, (headline["remedy"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? []);
    }

    /// <summary>The outcome given to the model; its results are the ones read_library_page counts.</summary>
    private JsonObject Search(JsonObject? headline, IReadOnlyList<LibraryCandidate> hosts, string? finding, string query,
        IReadOnlyList<JsonObject> remedy)
    {
        var results = (headline?["results"] as JsonArray)?.OfType<JsonObject>().Take(PanelResults)
            .Select(r => (JsonObject)r.DeepClone()).ToArray() ?? [];
        lock (_stateGate) _lastResults = results;
        SetSearchPages(results.Select(r => r["page"]?.GetValue<int>() ?? 0).ToArray());
        // An open technical panel shows them too, numbered as the voice reads them.
        if (results.Length > 0) Publish(new LibrarySearchOutcome("ok", query, results.Select(Hit).ToArray()));
        JsonArray Slugs() => new(hosts.Select(h => (JsonNode?)h.Slug).ToArray());
        return new JsonObject
        {
            ["status"] = results.Length > 0 ? "ok" : "no_results",
            ["query"] = query,
            ["finding"] = finding,
            ["results"] = new JsonArray(results.Select(r => (JsonNode?)r.DeepClone()).ToArray()),
            ["searched_hosts"] = Slugs(),
            ["active_hosts"] = Slugs(),
            ["remedy"] = new JsonArray(remedy.Select(r => (JsonNode?)r.DeepClone()).ToArray()),
            ["rules"] = LibraryRules,
        };
    }

    private void SetSearchPages(IReadOnlyList<int> pages) => LastSearchPages = pages;

    /// <summary>Says what may follow the search: with pages found, read or show them; without, this
    /// search is outside the workshop's hosted library and KIRA's offered libraries are named.</summary>
    private IReadOnlyList<LibraryCandidate>? AppendLibraryRemedies(JsonObject headline, JsonObject outcome, JsonObject? profile,
        string query, IReadOnlyList<int> searchPages, bool partsAvailable)
    {
        var offered = (outcome["remedy"] as JsonArray)?.OfType<JsonObject>().Select(LibraryCandidate.From)
            .Where(h => h.Slug.Length > 0).ToArray() ?? [];
        outcome[UtilityRemediesField] = searchPages.Count > 0
            ? new JsonObject { ["allowed"] = true, ["reason"] = "results", ["parts_available"] = partsAvailable }
            : new JsonObject
            {
                ["allowed"] = false, ["reason"] = "outside_hosted_library",
                ["offered_libraries"] = new JsonArray(offered.Select(h => (JsonNode?)h.Slug).ToArray()),
                ["message"] = "The workshop's libraries hold nothing for this search. KIRA is told; name the offered libraries only if the user asks.",
            };
        return offered.Length > 0 ? offered : null;
    }

    private void ReportLibraryRemedies(string query, IReadOnlyList<LibraryCandidate> offered, JsonObject shown)
        => Log("library-remedy", query, string.Join(",", offered.Select(h => h.Slug)) + " status=" + shown["status"]);

    /// <summary>A host tied to a make (the techdata colleague, or a make's own library) covers a
    /// question only with a vehicle of that make; every other host covers any question.</summary>
    private static bool Covers(LibraryCandidate host, string query, JsonObject? vehicle)
        => vehicle?["make"]?.ToString() is { Length: > 0 } make
            ? host.Provider == TechDataClient.ExcludedProvider || host.Slug.Equals(make, StringComparison.OrdinalIgnoreCase)
            : host.Provider != TechDataClient.ExcludedProvider;

    /// <summary>The panel's own search of the workshop's library.</summary>
    private async Task<LibrarySearchOutcome> RemoteLibrary(string query, int max, CancellationToken token)
    {
        if (!SignedIn || State.WorkshopId is null) return new("signed-out", query, []);
        try
        {
            var reply = JsonNode.Parse(await PostJsonAsync(Endpoint("library/search"),
                new { workshop_id = State.WorkshopId, query, max }, token));
            var hits = (reply?["results"] as JsonArray)?.OfType<JsonObject>().Take(max).Select(Hit).ToArray() ?? [];
            return new(hits.Length > 0 ? "ok" : "no_results", query, hits);
        }
        catch (Exception e) when (e is HttpRequestException or KiraException) { return new(PanelStatus(e), query, []); }
    }

    private static LibraryHit Hit(JsonObject r)
    {
        string[] Words(string name) => (r[name] as JsonArray)?.Select(x => x?.ToString() ?? "").ToArray() ?? [];
        return new LibraryHit(r["document_id"]!.GetValue<Guid>(), StringField(r, "document"), StringField(r, "manufacturer"),
            Words("models"), StringField(r, "model_years"), StringField(r, "doc_type"), StringField(r, "document_number"),
            StringField(r, "revision"), r["source_reference"]?.ToString(), r["page"]?.GetValue<int>() ?? 1,
            StringField(r, "excerpt"), r["shared"]?.GetValue<bool>() == true, Words("matched_terms"), StringField(r, "text_source"));
    }

    /// <summary>The printed text of a page of the last search's results (1-based), or of another
    /// page of that document. A licensed (AI-restricted) document's text is not given to the model.</summary>
    public async Task<string> ReadLibraryPageAsync(int result, int? page, CancellationToken token)
    {
        JsonObject? hit;
        lock (_stateGate) hit = result >= 1 && result <= LastSearchPages.Count && result <= _lastResults.Count ? _lastResults[result - 1] : null;
        if (hit is null)
            return Outcome("invalid-result", "There is no such result in the last search_library results: search first.");
        if (hit["ai_restricted"]?.GetValue<bool>() == true)
            return Outcome("restricted", "Licensed document: its printed text may not be given to the assistant. Show the page on the technical panel and read it there with the technician.");
        var number = page ?? hit["page"]?.GetValue<int>() ?? 1;
        var text = await LibraryPageTextAsync(hit["document_id"]!.GetValue<Guid>(), number, token);
        return text is null
            ? KiraToolFailure.Json("error")
            : Outcome("ok", "The page's printed text.", new JsonObject
            {
                ["document"] = hit["document"]?.DeepClone(), ["page"] = number, ["text"] = text, ["rules"] = LibraryRules,
            });
    }

    /// <summary>The text of one library page, or null when KIRA cannot give it now.</summary>
    public async Task<string?> LibraryPageTextAsync(Guid documentId, int page, CancellationToken token = default)
    {
        if (!SignedIn || State.WorkshopId is null) return null;
        try
        {
            return JsonNode.Parse(await PostJsonAsync(Endpoint("library/page-text"),
                new { workshop_id = State.WorkshopId, document_id = documentId, page }, token))?["text"]?.GetValue<string>();
        }
        catch (Exception e) when (e is HttpRequestException or KiraException) { return null; }
    }

    /// <summary>A library document for the panel: its PDF, or, where KIRA keeps none, the address
    /// of its source (the page's indexed text is read apart). Only the libraries the workshop may
    /// read are asked; the techdata colleague's printed pages are not in KIRA.</summary>
    public async Task<LibraryDocumentOutcome> LibraryDocumentAsync(Guid documentId, CancellationToken token)
    {
        if (!SignedIn || State.WorkshopId is null) return new("signed-out", null);
        try
        {
            var (active, refusal) = Licensed((await PostJsonAsync(Endpoint("libraries"), new { workshop_id = State.WorkshopId }, token)).Hosts());
            if (refusal is not null) return new(refusal, null);
            var reply = JsonNode.Parse(await PostJsonAsync(Endpoint("library/document"), new
            {
                workshop_id = State.WorkshopId, document_id = documentId,
                hosts = active.Where(h => h.Provider != TechDataClient.ExcludedProvider).Select(h => h.Slug).ToArray(),
            }, token));
            if (reply?["document"] is not JsonObject d) return new("error", null);
            return new("ok", new LibraryDocument(d["id"]!.GetValue<Guid>(), StringField(d, "title"), StringField(d, "manufacturer"),
                StringField(d, "doc_type"), StringField(d, "document_number"), StringField(d, "revision"), d["source_reference"]?.ToString(),
                StringField(d, "model_years"), StringField(d, "extraction_note"), d["page_count"]?.GetValue<int>() ?? 0,
                d["shared"]?.GetValue<bool>() == true, StringField(d, "pdf") is { Length: > 0 } pdf ? Convert.FromBase64String(pdf) : null,
                d["ai_restricted"]?.GetValue<bool>() == true), reply["source_url"]?.ToString());
        }
        catch (Exception e) when (e is HttpRequestException or KiraException) { return new(PanelStatus(e), null); }
    }

    /// <summary>The teachings KIRA keeps for a document page (owner corrections and rules).</summary>
    public async Task<JsonNode?> TeachingsForAsync(Guid documentId, int page, object? status, CancellationToken token)
    {
        if (!SignedIn || State.WorkshopId is null) return null;
        try
        {
            return JsonNode.Parse(await PostJsonAsync(Endpoint("teachings/for"),
                new { workshop_id = State.WorkshopId, document_id = documentId, page, status }, token, "teachings"));
        }
        catch (Exception e) when (e is HttpRequestException or KiraException) { return null; }
    }

    /// <summary>Proposes an owner's teaching about a page; it needs the open owner session.</summary>
    public async Task<JsonObject> TeachingProposeAsync(string kind, string statement, string words, Guid? documentId, int? page,
        string? printed, bool verified, string? documentSays, JsonObject conditions, CancellationToken token)
    {
        string? owner;
        lock (_ownerGate) owner = OwnerActive ? _ownerToken : null;
        if (owner is null)
            return (JsonObject)JsonNode.Parse(OwnerStatus("owner-session-closed", KiraText.ReopenOwnerMode))!;
        try
        {
            return JsonNode.Parse(await PostJsonAsync(Endpoint("teachings/propose"), new
            {
                workshop_id = State.WorkshopId, owner_token = owner, kind, statement, words, document_id = documentId, page,
                printed_evidence = printed, printed_evidence_verified = verified, document_says = documentSays, conditions,
            }, token)) as JsonObject ?? [];
        }
        catch (Exception e) when (e is HttpRequestException or KiraException)
        {
            return new JsonObject { ["status"] = "error", ["detail"] = KiraToolFailure.Message("error") };
        }
    }

    /// <summary>KIRA's route of one wire on a diagram page, from the original PDF's vectors.</summary>
    public async Task<JsonObject> DiagramTraceAsync(Guid documentId, int page, string start, CancellationToken token = default)
    {
        if (!SignedIn || State.WorkshopId is null) return new JsonObject { ["status"] = "sign_in_required" };
        try
        {
            return JsonNode.Parse(await PostJsonAsync(Endpoint("diagrams/trace"),
                new { workshop_id = State.WorkshopId, document_id = documentId, page, start }, token)) as JsonObject ?? [];
        }
        catch (Exception e) when (e is HttpRequestException or KiraException) { return new JsonObject { ["status"] = "unavailable" }; }
    }

    private sealed class Slot(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    /// <summary>One consult at a time: the brief of one answer is the ground of the next.</summary>
    private async Task<IDisposable> AcquireConsultSlotAsync(CancellationToken token)
    {
        await _consultGate.WaitAsync(token);
        return new Slot(_consultGate);
    }

    /// <summary>Asks KIRA for the case's brief. An answered brief is kept, so a procedure step or a
    /// reading recorded next is checked against it.</summary>
    private async Task<string> BuildAndPostConsultAsync(string question, Guid? caseId, JsonObject? context, CancellationToken token)
    {
        try
        {
            var (brief, code) = await PostJsonStatusAsync(Endpoint("consult"), new
            {
                workshop_id = State.WorkshopId, user_id = State.UserId, case_id = caseId, question,
                @case = await KiraContextAsync(caseId, token), context,
            }, token);
            if (code == HttpStatusCode.OK && brief is JsonObject answer && caseId is { } id)
            {
                RememberBrief(id, answer);
                answer["jalmera_rules"] = KnowledgeRules;
            }
            return brief.ToJsonString();
        }
        catch (HttpRequestException) { return KiraToolFailure.Json("offline"); }
    }

    /// <summary>What this computer knows of the case for KIRA: the vehicle, the case work and the
    /// workshop's approved notes.</summary>
    private Task<JsonObject?> KiraContextAsync(Guid? caseId, CancellationToken token)
    {
        if (caseId is not { } id || !_cases.Exists(id)) return Task.FromResult<JsonObject?>(null);
        var c = _cases.Read(id);
        return Task.FromResult<JsonObject?>(new JsonObject
        {
            ["vehicle"] = Vehicle(c.Truck),
            ["case_work"] = CaseState(id),
            ["workshop_memory"] = new JsonArray(Relevant(c).Select(m => (JsonNode?)new JsonObject
            {
                ["scope"] = m.Scope, ["certainty"] = m.Certainty, ["content"] = m.Content,
            }).ToArray()),
        });
    }

    /// <summary>Only short values and short lists go into a gap report.</summary>
    private static JsonObject SanitizeGapDetail(JsonObject detail)
    {
        static JsonNode? Clean(JsonNode? node) => node switch
        {
            JsonValue v when v.TryGetValue<string>(out var text) => (JsonNode)Short(text, 300),
            JsonValue v => v.DeepClone(),
            JsonArray a => new JsonArray(a.Take(10).Select(Clean).ToArray()),
            _ => null,
        };
        var clean = new JsonObject();
        foreach (var (key, value) in detail)
            if (Clean(value) is { } kept) clean[key] = kept;
        return clean;
    }

    /// <summary>The techdata colleague library: its derived prose is redistribution-gated, so the
    /// vehicle is claimed first, and only for a brand the workshop has.</summary>
    private sealed class TechDataClient(KiraSync kira)
    {
        public const string ExcludedProvider = "techdata";

        public JsonObject? Vehicle(JsonObject? vehicle, JsonArray? brands)
            => vehicle?["make"]?.ToString() is { Length: > 0 } make
               && brands?.Any(b => string.Equals(b?.ToString(), make, StringComparison.OrdinalIgnoreCase)) == true
                ? vehicle : null;

        public async Task<(bool Claimed, string? Error)> ClaimAsync(JsonObject? vehicle, JsonArray? brands, CancellationToken token)
        {
            if (Vehicle(vehicle, brands) is not { } claimed) return (false, null);
            try
            {
                var reply = JsonNode.Parse(await kira.PostJsonAsync(kira.Endpoint("techdata/claim"),
                    new { workshop_id = kira.State.WorkshopId, vehicle = claimed }, token));
                return (reply?["claimed"]?.GetValue<bool>() == true, null);
            }
            catch (HttpRequestException e) { return (false, e.Message); }
        }

        public async Task<JsonObject?> ProceduresAsync(JsonObject? vehicle, CancellationToken token)
        {
            if (vehicle is null) return null;
            try
            {
                return JsonNode.Parse(await kira.PostJsonAsync(kira.Endpoint("techdata/procedures"),
                    new { workshop_id = kira.State.WorkshopId, vehicle }, token)) as JsonObject;
            }
            catch (HttpRequestException) { return null; }
        }
    }
}
