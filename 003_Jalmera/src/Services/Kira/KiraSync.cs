using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Jalmera.Presentation;

namespace Jalmera.Services.Kira;

/// <summary>
/// Sesión Kira del usuario y la caché local/sincronización de lo que SU workshop grabó.
/// </summary>
public sealed partial class KiraSync : IDisposable
{
    private CaseWorkCache? _work;
    private readonly string _root;
    private readonly string _statePath;
    private readonly string _sessionPath;
    private readonly string _logPath;
    private readonly CaseStore _cases;
    private readonly HttpMessageHandler _handler;
    private readonly Func<DateTimeOffset> _clock;
    private KiraClient? _client;
    private KiraSession? _session;
    private KiraMemoryCache? _memory;
    private string? _ownerToken;
    private DateTimeOffset _ownerExpires;

    public const int VoiceContextLimit = 15000;
    public const int LibraryResults = 5;
    public const string LibraryBucket = "library-documents";
    public const int PanelResults = 12;

    private const string KnowledgeRules = "Use only what this result contains and cite document and page. A connector or cavity with status confirmed may be stated as fact; probable must be said as 'according to <document>, page <n>' and checked on that page; unverified must never be stated. Always say the view (wire side or mating side) when giving cavity numbers. For a procedure, read the current step as printed, ask the technician for the result and call kira_procedure_next again with every answer so far, each one the exact label of an option. Never skip, merge or invent steps, values, pins or repairs. If nothing is returned, say KIRA has no reviewed data for it. facts.verified entries (kira_consult) are reviewed, published facts such as NHTSA safety recalls: state them with their applicability (makes, models, years) and name their source (for example NHTSA, campaign number); for them the source replaces document and page. workshop_memory (kira_consult) is what people in this workshop taught or corrected before (KIRA 55): approved items are the owner's; technician_notes are NOT verified — use them as working information, saying who said it and when, never as printed in the manual, and check them on the page or the truck; if two notes contradict each other (conflicts_with), give both versions.";

    private const string LibraryRules = "Answer briefly: at most three short spoken sentences with the key finding and the document and page; do not read excerpts aloud or list every result, and offer more detail only if the user asks. Use retrieved excerpts or original pages you have examined, and cite document and page. Say that applicability to the user's truck is unconfirmed only when the user asks whether it applies to their truck or you state a fact about their specific truck, at most once per document; but when a document's make or engine differs from the one the user named (a Cummins diagram for a Detroit engine), say so before using it and search again with the right make. When the results are different variants or generations of the same system (for example DDEC V and DDEC VI) that print different pins, name each with its pins and what on the truck decides which applies. Never ask for the VIN, year or emissions level just to find, show or identify something on a page. Never infer pin numbers, wire colors, connector cavities or values from extracted diagram text: when the user wants to see it, show the page on the technical panel and read it there. A result with text_source = ocr was read by OCR from the page image and may contain misread characters or numbers: use it only to find the document and page; never confirm a pin, cavity, wire, value, part number or connection from OCR text alone, and say it must be checked on the original page. If these results do not answer the question, say this search did not locate applicable evidence, not that the whole library lacks documentation. For timeout, no_results or irrelevant results, reformulate once with fewer technical terms (English terms when useful). After one unsuccessful retry: if the answer depends on the truck and an indispensable detail is missing from the case (make and model, engine or model year), ask only for that detail and search again; otherwise say exactly, in the user's language: «No tengo una respuesta verificada ahora mismo. Voy a investigarla y te avisaré aquí. En una hora te daré una actualización.» / \"I don't have a verified answer right now. I'll research it and let you know here. I'll give you an update in an hour.\" KIRA records the question and researches it automatically; never promise that it will be solved within the hour. You may then add one general diagnostic check, labelled as undocumented general knowledge; never invent pins, values or applicability. Read precise labels from an authorized original-page image and its full row/connector, not from OCR alone. For active diagnosis, the diagnosis rules take priority over brevity.";

    private string RequestPath => Path.Combine(_root, "Secrets", "kira-access-request.dpapi");

    public string? AccessState { get; private set; }

    public KiraAccessRequest? PendingRequest()
    {
        try
        {
            using var json = JsonDocument.Parse(KiraProtected.Read(RequestPath) ?? "null");
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var email = json.RootElement.GetProperty("email").GetString();
            return new KiraAccessRequest(email, json.RootElement.GetProperty("workshop").GetString(), "pending");
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or FormatException
            or IOException or KeyNotFoundException)
        {
            return null;
        }
    }

    public async Task<string> RequestAccessAsync(string email, string password, string workshop, string contact, CancellationToken token)
    {
        var reply = await Client().RequestAccessAsync(email, password, workshop, contact, token);
        var status = reply?["status"]?.GetValue<string>() ?? "error";
        if (status == "invalid")
            return "invalid:" + reply?["field"]?.GetValue<string>();
        if (status != "pending")
        {
            Log("access-request", null, status);
            return status;
        }
        KiraProtected.Write(RequestPath, JsonSerializer.Serialize(new
        {
            token = reply!["token"]!.GetValue<string>(),
            email = email.Trim().ToLowerInvariant(),
            workshop = workshop.Trim(),
            password,
        }));
        Log("access-request", null, "pending");
        Changed?.Invoke();
        return "pending";
    }

    public async Task<string> CheckRequestAsync(CancellationToken token = default)
    {
        var saved = KiraProtected.Read(RequestPath);
        if (saved is null)
            return "none";
        using var json = JsonDocument.Parse(saved);
        var requestToken = json.RootElement.GetProperty("token").GetString();
        var reply = await Client().AccessStatusAsync(requestToken, token);
        var status = reply?["status"]?.GetValue<string>() ?? "unknown";
        if (status == "approved")
        {
            var email = json.RootElement.GetProperty("email").GetString();
            await SignInAsync(email, json.RootElement.GetProperty("password").GetString(), token);
            File.Delete(RequestPath);
            Changed?.Invoke();
        }
        else if (status is "rejected" or "unknown")
        {
            File.Delete(RequestPath);
            Changed?.Invoke();
        }
        Log("access-check", null, status);
        return status;
    }

    public void ForgetRequest()
    {
        if (File.Exists(RequestPath))
            File.Delete(RequestPath);
        Changed?.Invoke();
    }

    public async Task<IReadOnlyList<(long, string, DateTimeOffset)>> NoticesAsync(CancellationToken token = default)
    {
        var client = Client();
        var notices = await client.RpcAsync("my_notices", new JsonObject(), await SessionAsync(token), token) as JsonArray;
        return notices is not null
            ? notices.Select(n => (n!["id"]!.GetValue<long>(), n["text"]!.GetValue<string>(), n["created_at"]!.GetValue<DateTimeOffset>())).ToArray()
            : Array.Empty<(long, string, DateTimeOffset)>();
    }

    public async Task NoticeSeenAsync(long id, CancellationToken token = default)
    {
        var client = Client();
        var body = new JsonObject { ["p_id"] = id };
        await client.RpcAsync("notice_seen", body, await SessionAsync(token), token);
    }

    public (string, string) Connection()
    {
        if (!Configured)
            return ("none", Language.T("KIRA sin configurar", "KIRA not configured"));
        if (!SignedIn)
            return PendingRequest() is null
                ? ("none", Language.T("Sin sesión", "Not signed in"))
                : ("waiting", Language.T("Esperando aprobación", "Waiting for approval"));
        if (AccessState is not null)
            return ("access", AccessState switch
            {
                "suspended" => Language.T("Acceso suspendido", "Access suspended"),
                "expired" => Language.T("Acceso vencido", "Access expired"),
                _ => Language.T("Sin acceso vigente", "No current access"),
            });
        if (State.LastResult is "offline" or "timeout")
            return ("offline", Language.T("Sin conexión", "Offline"));
        if (State.LastSync is null)
            return ("pending", Language.T("Conectando…", "Connecting…"));
        if (Pending() > 0 || State.LastResult != "ok")
            return ("pending", Language.T("Sincronización pendiente", "Sync pending"));
        return ("ok", Language.T("Conectado", "Connected"));
    }

    public Task<string> AccessTokenAsync(CancellationToken token) => SessionAsync(token);

    public async Task<string> RefreshAccessAsync(CancellationToken token)
    {
        var client = Client();
        var reply = await client.RpcAsync("my_workshop_access", new JsonObject(), await SessionAsync(token), token);
        var state = reply?["state"]?.GetValue<string>() ?? "none";
        AccessState = state == "active" ? null : state;
        Changed?.Invoke();
        return state;
    }

    public async Task<string> RegisterAsync(string email, string workshop, string language, CancellationToken token = default)
    {
        var reply = await Client().BillingAsync("register", new JsonObject
        {
            ["email"] = email.Trim(),
            ["workshop"] = workshop.Trim(),
            ["language"] = language,
        }, null, token);
        var status = reply?["status"]?.GetValue<string>() ?? "error";
        if (status == "invalid")
            return "invalid:" + reply?["field"]?.GetValue<string>();
        if (status != "ok")
        {
            Log("register", null, status);
            return status;
        }
        Keep(KiraClient.ParseSession(reply!["session"]));
        await ChooseWorkshopOrWaitAsync(token);
        Log("register", null, "ok");
        return "ok";
    }

    public async Task SendCodeAsync(string email, CancellationToken token = default)
    {
        await Client().SendCodeAsync(email, token);
        Log("code-sent", null, "ok");
    }

    public async Task VerifyCodeAsync(string email, string code, CancellationToken token = default)
    {
        Keep(await Client().VerifyCodeAsync(email, code, token));
        try
        {
            var client = Client();
            var body = new JsonObject();
            await client.BillingAsync("email-verified", body, await SessionAsync(token), token);
        }
        catch (KiraException e)
        {
            Log("email-verified", null, e.Code);
        }
        await ChooseWorkshopOrWaitAsync(token);
        Log("sign-in-code", null, "ok");
    }

    public async Task<(string, string?)> CheckoutAsync(bool acceptedTerms, bool acceptedAutoRenewal, CancellationToken token)
    {
        if (!acceptedTerms || !acceptedAutoRenewal)
            return ("terms-required", null);
        try
        {
            return await UrlAsync("checkout", CheckoutBody(), token);
        }
        catch (KiraException e) when (e.Code is "terms-required" or "terms-outdated")
        {
            Log("checkout", null, e.Code);
            return (e.Code, null);
        }
    }

    public static JsonObject CheckoutBody() => new()
    {
        ["terms_version"] = "2026-11-05.3",
        ["terms_sha256"] = LegalTerms.Sha256,
        ["accept_terms"] = true,
        ["accept_auto_renewal"] = true,
        ["client"] = "Jalmera " + (typeof(KiraSync).Assembly.GetName().Version?.ToString() ?? "?"),
    };

    public Task<(string, string?)> PortalAsync(bool updatePayment, CancellationToken token)
        => UrlAsync("portal", updatePayment
            ? new JsonObject { ["flow"] = "payment_method_update" }
            : new JsonObject(), token);

    public Task<(string, string?)> RetryPaymentAsync(CancellationToken token)
        => UrlAsync("retry", new JsonObject(), token);

    public static bool IsStripePage(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host is "checkout.stripe.com" or "billing.stripe.com" or "invoice.stripe.com" or "pay.stripe.com";

    private string WorkPath => Path.Combine(_root, "kira-case-work.json");
    private CaseWorkCache Work => _work ??= LoadWork();

    /// <summary>
    /// Bitácora local en vivo: lo que Jalmera descubrió en el camión, para que KIRA no duplique
    /// la tarea y caiga en bucle.
    /// </summary>
    public CaseWorkItem RecordWork(
        Guid caseId, string kind, string status, string summary,
        JsonObject? detail, string source, string? said = null,
        IEnumerable<Guid>? related = null, Guid? photoId = null, Guid? turnId = null)
    {
        var item = new CaseWorkItem
        {
            CaseId = caseId,
            Kind = kind,
            Status = status,
            Summary = (summary ?? "").Trim(),
            Detail = (detail ?? new JsonObject()).ToJsonString(),
            Source = source,
            Said = string.IsNullOrWhiteSpace(said) ? null : said.Trim(),
            Related = (related ?? Enumerable.Empty<Guid>()).ToList(),
            PhotoId = photoId, TurnId = turnId,
            CreatedAt = _clock(), ModifiedAt = _clock(), Dirty = true,
        };
        lock (_stateGate)
        {
            item.WorkshopId = State.WorkshopId ?? Guid.Empty;
            CheckWork(item, null);
            Work.Items.Add(item);
            SaveWork();
        }
        Log("case-work", item.Kind, "recorded " + item.Status);
        Changed?.Invoke();
        return item;
    }

    /// <summary>Cambia el estado de una entrada (sintoma -> probable causa -> confirmado por la reparacion).</summary>
    public CaseWorkItem UpdateWork(
        Guid id, string status, string? said = null, JsonObject? detail = null,
        IEnumerable<Guid>? related = null, string? summary = null)
    {
        CaseWorkItem changed;
        lock (_stateGate)
        {
            var current = Work.Items.FirstOrDefault(w => w.Id == id)
                ?? throw new ArgumentException("case-work: unknown entry");
            changed = new CaseWorkItem
            {
                Id = current.Id, WorkshopId = current.WorkshopId, CaseId = current.CaseId,
                Kind = current.Kind, Source = current.Source, CreatedAt = current.CreatedAt,
                Status = status, Summary = (summary ?? current.Summary).Trim(),
                Detail = (detail ?? current.DetailObject()).ToJsonString(),
                Said = said is null ? current.Said : said.Trim(),
                Related = (related ?? current.Related).ToList(),
                PhotoId = current.PhotoId, TurnId = current.TurnId,
                ModifiedAt = _clock() > current.ModifiedAt ? _clock() : current.ModifiedAt.AddMilliseconds(1), Dirty = true,
                Remote = current.Remote,
            };
            CheckWork(changed, current);
            Work.Items[Work.Items.IndexOf(current)] = changed;
            SaveWork();
        }
        Log("case-work", changed.Kind, "updated " + changed.Status);
        Changed?.Invoke();
        return changed;
    }

    /// <summary>Bitacora de este caso en orden de tiempo.</summary>
    public IReadOnlyList<CaseWorkItem> CaseWork(Guid caseId)
    {
        lock (_stateGate)
            return Work.Items
                .Where(w => w.CaseId == caseId && (w.WorkshopId == Guid.Empty
                    || w.WorkshopId == State.WorkshopId))
                .OrderBy(w => w.CreatedAt).ToArray();
    }

    /// <summary>Lo descubierto en el caso, los estados de prueba y lo pendiente, para que KIRA no repita
    /// una revision ni recorte un paso.</summary>
    public JsonObject CaseState(Guid caseId)
    {
        var all = CaseWork(caseId).Where(w => w.Status != "retracted").ToArray();
        JsonArray Of(IEnumerable<CaseWorkItem> items) => new(items.Select(w => (JsonNode?)new JsonObject
        {
            ["id"] = w.Id, ["summary"] = w.Summary, ["status"] = w.Status,
            ["source"] = w.Source, ["said"] = w.Said, ["detail"] = w.DetailObject(),
            ["related"] = new JsonArray(w.Related.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
            ["photo_id"] = w.PhotoId, ["at"] = w.CreatedAt,
        }).ToArray());
        static int Step(CaseWorkItem w)
            => w.DetailObject()["step"]?.GetValue<int>() ?? 0;
        static int Rank(CaseWorkItem w) => w.Status switch { "open" => 0, "confirmed_by_repair" => 1, _ => 2 };
        // Lo ya respondido en un procedimiento, en el orden en que se dio.
        var procedures = new JsonObject();
        foreach (var group in all.Where(w => w.Kind == "test" && w.Status == "done"
                && w.DetailObject()["procedure"] is not null && w.DetailObject()["answer"] is not null)
            .GroupBy(w => w.DetailObject()["procedure"]!.GetValue<string>()))
            procedures[group.Key] = new JsonArray(group.OrderBy(Step).ThenBy(w => w.CreatedAt)
                .Select(w => (JsonNode?)JsonValue.Create(w.DetailObject()["answer"]!.GetValue<string>())).ToArray());
        return new JsonObject
        {
            ["codes"] = Of(all.Where(w => w.Kind == "code")),
            ["symptoms"] = Of(all.Where(w => w.Kind == "symptom")),
            ["measurements"] = Of(all.Where(w => w.Kind == "measurement").OrderByDescending(w => w.CreatedAt)),
            ["tests_done"] = Of(all.Where(w => w.Kind == "test" && w.Status is "done" or "not_possible")),
            ["tests_planned"] = Of(all.Where(w => w.Kind == "test" && w.Status == "planned")),
            ["hypotheses"] = Of(all.Where(w => w.Kind == "hypothesis").OrderBy(Rank).ThenBy(w => w.CreatedAt)),
            ["pending"] = Of(all.Where(w => w.Kind == "pending" && w.Status == "open")),
            ["repairs"] = Of(all.Where(w => w.Kind == "repair")),
            ["procedure_progress"] = procedures,
            ["unconfirmed_by_kira"] = all.Count(w => w.Dirty),
        };
    }
}
