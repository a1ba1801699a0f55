// Stand-in for KIRA's workshop API (/functions/v1/kira/...): the library a test stores for a
// workshop (hosts, documents with their pages and PDF, profile), searched by the words of the
// query; a document with its PDF; page text; gap reports; case fetch from the synced
// diagnostics; the case consult and the knowledge readings, each built from the request and the
// stored case and procedures; owner teachings and diagram traces kept per document page. A plain
// stand-in: no canned answers.
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Workshop
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/functions/v1/kira/{**route}", (string route, HttpRequest request, JsonObject body) =>
        {
            if (store.User(request) is not { } user) return Error(401, "kira-session-required");
            lock (store.Gate)
            {
                if (!Guid.TryParse(Store.Text(body["workshop_id"]), out var workshop) || !user.Workshops.Contains(workshop))
                    return Error(403, "not-a-member");
                if (!store.OpenAccess.Contains(workshop)) return Error(403, "kira-access-none");
                var library = store.Library.TryGetValue(workshop, out var stored) ? stored : [];
                return route switch
                {
                    "libraries" => Results.Json(new JsonObject { ["hosts"] = library["hosts"]?.DeepClone() ?? new JsonArray() }),
                    "library/search" => Results.Json(Search(library, body)),
                    "library/document" => Document(library, body),
                    "library/page-text" => Page(library, body) is { } text ? Results.Json(new JsonObject { ["text"] = text }) : Error(404, "page-not-found"),
                    "library/gaps/report" => Add(library, "gaps", body),
                    "core/cases/fetch" => Results.Json(new JsonObject { ["cases"] = Cases(store, workshop, body) }),
                    "consult" => Consult(store, library, workshop, body),
                    "lana/consult" => Results.Json(Knowledge(library, body)),
                    // The techdata colleague's entry for the vehicle's make: whether it is catalogued
                    // for redistribution, and its own prose procedures.
                    "techdata/claim" => Results.Json(new JsonObject { ["claimed"] = Colleague(library, body)?["claimed"]?.DeepClone() ?? false }),
                    "techdata/procedures" => Results.Json(new JsonObject { ["procedures"] = Colleague(library, body)?["procedures"]?.DeepClone() ?? new JsonArray() }),
                    "teachings/for" => Results.Json(new JsonObject { ["teachings"] = new JsonArray(Items(library, "teachings")
                        .Where(t => Same(t["document_id"], body["document_id"]) && Same(t["page"], body["page"])).Select(t => (JsonNode?)t.DeepClone()).ToArray()) }),
                    "teachings/propose" => store.OwnerTokens.TryGetValue(Store.Text(body["owner_token"]) ?? "", out var owner) && owner.Workshop == workshop && owner.Expires > DateTimeOffset.UtcNow
                        ? Add(library, "teachings", new JsonObject(body.Where(p => p.Key != "owner_token").Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())))
                            { ["id"] = Guid.NewGuid(), ["status"] = "proposed" })
                        : Error(403, "owner-session-closed"),
                    "diagrams/trace" => Results.Json(Documents(library).FirstOrDefault(d => Same(d["id"], body["document_id"]))?["traces"]?[Store.Text(body["start"]) ?? ""]?.DeepClone()
                        ?? new JsonObject { ["status"] = "not_found" }),
                    _ => Error(404, "unknown-route"),
                };
            }
        });
        // The profile is read with GET; its workshop is in the path.
        app.MapGet("/functions/v1/kira/workshops/{workshop:guid}/library", (Guid workshop, HttpRequest request) =>
        {
            if (store.User(request) is not { } user || !user.Workshops.Contains(workshop)) return Error(401, "kira-session-required");
            lock (store.Gate)
                return Results.Json(store.Library.TryGetValue(workshop, out var library) ? library["profile"]?.DeepClone() ?? new JsonObject() : new JsonObject());
        });
    }

    /// <summary>A test's own routes: what a workshop's library holds (hosts, documents with their
    /// pages and a PDF as base64, profile, procedures, connectors), merged into what is stored, and
    /// read back with its gap reports and teachings; a workshop's notices; its owner password.</summary>
    public static void MapTest(WebApplication app, Store store)
    {
        app.MapPost("/test/library/{workshop:guid}", (Guid workshop, JsonObject body) =>
        {
            lock (store.Gate)
            {
                var library = store.Library.TryGetValue(workshop, out var stored) ? stored : store.Library[workshop] = [];
                foreach (var (key, value) in body) library[key] = value?.DeepClone();
            }
            return Results.NoContent();
        });
        app.MapGet("/test/library/{workshop:guid}", (Guid workshop) =>
        {
            lock (store.Gate) return Results.Json(store.Library.TryGetValue(workshop, out var library) ? library.DeepClone() : new JsonObject());
        });
        app.MapPost("/test/notices/{workshop:guid}", (Guid workshop, JsonObject body) =>
        {
            lock (store.Gate)
                store.Tables["notices"].Add(new JsonObject { ["id"] = body["id"]?.DeepClone(), ["workshop_id"] = workshop, ["text"] = body["text"]?.DeepClone(), ["created_at"] = DateTimeOffset.UtcNow });
            return Results.NoContent();
        });
        app.MapPost("/test/owner/{workshop:guid}", (Guid workshop, JsonObject body) =>
        {
            lock (store.Gate) store.OwnerPasswords[workshop] = Store.Text(body["password"])!;
            return Results.NoContent();
        });
    }

    private static IEnumerable<JsonObject> Items(JsonObject library, string name) => (library[name] as JsonArray ?? []).OfType<JsonObject>();
    private static IEnumerable<JsonObject> Documents(JsonObject library) => Items(library, "documents");

    private static IResult Add(JsonObject library, string name, JsonObject item)
    {
        if (library[name] is not JsonArray list) library[name] = list = [];
        list.Add(item.DeepClone());
        return Results.Json(new JsonObject { ["status"] = "ok", ["id"] = item["id"]?.DeepClone() });
    }

    private static string[] Words(string? text)
        => (text ?? "").ToLowerInvariant().Split([' ', ',', '.', ';', ':', '?', '¿'], StringSplitOptions.RemoveEmptyEntries);

    // Every page holding a word of the query, most words first, from the hosts asked for (all of
    // the workshop's when none are named); with nothing found, the catalogue's other hosts whose
    // documents hold it are offered.
    private static JsonObject Search(JsonObject library, JsonObject body)
    {
        var words = Words(Store.Text(body["query"]));
        var hosts = Hosts(body);
        var max = body["max"]?.GetValue<int>() ?? 12;
        IEnumerable<(JsonObject Document, int Page, string Text, string[] Matched)> Pages(IEnumerable<JsonObject> documents)
            => documents.SelectMany(d => (d["pages"] as JsonArray ?? []).Select((p, i) => (d, i + 1, Store.Text(p) ?? "")))
                .Select(p => (p.d, p.Item2, p.Item3, words.Where(w => p.Item3.Contains(w, StringComparison.OrdinalIgnoreCase)).ToArray()))
                .Where(p => p.Item4.Length > 0);
        var found = Pages(Documents(library).Where(d => hosts is null || hosts.Contains(Store.Text(d["host"]))))
            .OrderByDescending(p => p.Matched.Length).Take(max).ToArray();
        var offered = found.Length > 0 ? [] : Items(library, "catalogue")
            .Where(h => Pages(Documents(library).Where(d => Same(d["host"], h["slug"]))).Any()).ToArray();
        return new JsonObject
        {
            ["results"] = new JsonArray(found.Select(p => (JsonNode?)new JsonObject
            {
                ["document_id"] = p.Document["id"]?.DeepClone(), ["document"] = p.Document["title"]?.DeepClone(),
                ["manufacturer"] = p.Document["manufacturer"]?.DeepClone(), ["doc_type"] = p.Document["doc_type"]?.DeepClone(),
                ["page"] = p.Page, ["excerpt"] = p.Text.Length > 300 ? p.Text[..300] : p.Text,
                ["matched_terms"] = new JsonArray(p.Matched.Select(m => (JsonNode?)m).ToArray()),
                ["ai_restricted"] = p.Document["ai_restricted"]?.DeepClone() ?? false,
            }).ToArray()),
            ["remedy"] = new JsonArray(offered.Select(h => (JsonNode?)h.DeepClone()).ToArray()),
            ["parts_available"] = found.Any(p => Same(p.Document["doc_type"], "parts")),
        };
    }

    private static HashSet<string?>? Hosts(JsonObject body) => (body["hosts"] as JsonArray)?.Select(h => Store.Text(h)).ToHashSet();

    // A document of the hosts asked for (all of the workshop's when none are named): its fields
    // but its pages, with the PDF (base64) the test stored, or only its source's address.
    private static IResult Document(JsonObject library, JsonObject body)
    {
        var hosts = Hosts(body);
        var document = Documents(library).FirstOrDefault(d => Same(d["id"], body["document_id"]) && (hosts is null || hosts.Contains(Store.Text(d["host"]))));
        if (document is null) return Error(404, "document-not-found");
        var shown = new JsonObject(document.Where(p => p.Key is not ("pages" or "traces")).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())))
        {
            ["page_count"] = (document["pages"] as JsonArray)?.Count ?? 0,
        };
        return Results.Json(new JsonObject { ["document"] = shown, ["source_url"] = document["source_url"]?.DeepClone() });
    }

    private static string? Page(JsonObject library, JsonObject body)
        => Documents(library).FirstOrDefault(d => Same(d["id"], body["document_id"]))?["pages"] is JsonArray pages
           && body["page"]?.GetValue<int>() is int page && page >= 1 && page <= pages.Count ? Store.Text(pages[page - 1]) : null;

    // The synced diagnostics asked for, in the case file's own shape.
    private static JsonArray Cases(Store store, Guid workshop, JsonObject body)
    {
        var wanted = (body["case_ids"] as JsonArray ?? []).Select(Store.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new JsonArray(store.Tables["diagnostics"].Where(d => Same(d["workshop_id"], workshop.ToString()) && wanted.Contains(Store.Text(d["id"])))
            .Select(d => (JsonNode?)new JsonObject
            {
                ["Id"] = d["id"]?.DeepClone(), ["Description"] = d["description"]?.DeepClone() ?? "", ["Notes"] = d["notes"]?.DeepClone() ?? "",
                ["Truck"] = d["truck"]?.DeepClone(), ["ClosedAt"] = d["closed_at"]?.DeepClone(),
                ["CreatedAt"] = d["created_at"]?.DeepClone(), ["ModifiedAt"] = d["modified_at"]?.DeepClone(),
            }).ToArray());
    }

    // The brief of a synced case: the codes the case work and the question name, each stored
    // procedure of them walked through the answers the case already holds.
    private static IResult Consult(Store store, JsonObject library, Guid workshop, JsonObject body)
    {
        var diagnostic = store.Tables["diagnostics"].FirstOrDefault(d => Same(d["workshop_id"], workshop.ToString()) && Same(d["id"], body["case_id"]));
        if (diagnostic is null) return Results.Json(new JsonObject { ["status"] = "case-not-found" }, statusCode: 404);
        var work = body["case"]?["case_work"];
        var codes = (work?["codes"] as JsonArray ?? []).Select(c => Store.Text(c?["detail"]?["code"]))
            .Concat(Words(Store.Text(body["question"]))).Where(c => c is not null && Procedure(library, c) is not null).Distinct().ToArray();
        var procedures = new JsonArray(codes.Select(code => (JsonNode?)new JsonObject
        {
            ["code"] = code,
            ["result"] = Walk(Procedure(library, code!)!, (work?["procedure_progress"]?[code!] as JsonArray ?? []).Select(Store.Text).ToArray()),
        }).ToArray());
        var next = procedures.OfType<JsonObject>().Select(p => p["result"]).FirstOrDefault();
        return Results.Json(new JsonObject
        {
            ["status"] = "ok", ["case_id"] = body["case_id"]?.DeepClone(), ["question"] = body["question"]?.DeepClone(),
            ["objective"] = diagnostic["description"]?.DeepClone(),
            ["done"] = work?["tests_done"]?.DeepClone(), ["measurements"] = work?["measurements"]?.DeepClone(),
            ["procedures"] = procedures,
            ["next_action"] = next?.DeepClone(),
            ["facts"] = new JsonObject { ["verified"] = new JsonArray() },
            ["workshop_memory"] = body["case"]?["workshop_memory"]?.DeepClone(),
            ["technician_notes"] = new JsonArray(),
            ["unknown"] = codes.Length == 0 ? "KIRA has no reviewed procedure for what this case names." : null,
        });
    }

    private static JsonObject? Colleague(JsonObject library, JsonObject body)
        => Items(library, "techdata").FirstOrDefault(t => Same(t["make"], body["vehicle"]?["make"]));

    private static JsonObject? Procedure(JsonObject library, string code)
        => library["procedures"]?[code] as JsonObject;

    // The step reached by the answers so far: each answer is an option's label, which names the
    // next step or the printed end.
    private static JsonObject Walk(JsonObject procedure, IReadOnlyList<string?> answers)
    {
        var steps = (procedure["steps"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
        var step = steps.FirstOrDefault();
        foreach (var answer in answers)
        {
            var option = (step?["options"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(o => Same(o["label"], answer));
            if (option is null) return new JsonObject { ["status"] = "invalid-answer", ["answer"] = answer, ["step"] = step?.DeepClone() };
            if (option["end"] is { } end) return new JsonObject { ["status"] = "end", ["outcome"] = end.DeepClone(), ["document"] = procedure["document"]?.DeepClone() };
            step = steps.FirstOrDefault(s => Same(s["number"], option["next"]));
        }
        return new JsonObject { ["status"] = "step", ["step"] = step?.DeepClone(), ["document"] = procedure["document"]?.DeepClone() };
    }

    // A reading of reviewed knowledge: the connector named, the procedure walked through its
    // answers, or the lines of a supplied manual that hold the question's words.
    private static JsonObject Knowledge(JsonObject library, JsonObject body)
    {
        var asked = Store.Text(body["question"]) ?? "";
        JsonObject? args = null;
        try { args = JsonNode.Parse(asked) as JsonObject; } catch (System.Text.Json.JsonException) { }
        switch (Store.Text(body["tool"]))
        {
            case "kira_connector":
                var name = Store.Text(args?["query"]) ?? "";
                var connectors = Items(library, "connectors").Where(c => (Store.Text(c["name"]) ?? "").Contains(name, StringComparison.OrdinalIgnoreCase)).ToArray();
                return connectors.Length == 0
                    ? new JsonObject { ["status"] = "not_found", ["query"] = name }
                    : new JsonObject { ["status"] = "ok", ["connectors"] = new JsonArray(connectors.Select(c => (JsonNode?)c.DeepClone()).ToArray()) };
            case "kira_procedure_next":
                var code = Store.Text(args?["code"]) ?? "";
                return Procedure(library, code) is { } procedure
                    ? Walk(procedure, (args?["answers"] as JsonArray ?? []).Select(Store.Text).ToArray())
                    : new JsonObject { ["status"] = "not_found", ["code"] = code };
            default:
                var words = Words(asked).Where(w => w.Length > 3).ToArray();
                return new JsonObject
                {
                    ["status"] = "ok",
                    ["quotes"] = new JsonArray((Store.Text(body["manual"]) ?? "").Split('\n')
                        .Where(l => words.Any(w => l.Contains(w, StringComparison.OrdinalIgnoreCase))).Select(l => (JsonNode?)l.Trim()).ToArray()),
                };
        }
    }

    private static bool Same(JsonNode? a, JsonNode? b) => Same(a, Store.Text(b));
    private static bool Same(JsonNode? a, string? b) => Store.Text(a) is { } text && string.Equals(text, b, StringComparison.OrdinalIgnoreCase);

    private static IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
}
