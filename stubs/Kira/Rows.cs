// Stand-in for KIRA's data API (Supabase PostgREST, /rest/v1): the synced tables and RPCs kept
// in memory, readable with eq filters and a select list, each user seeing and writing only the
// rows of their workshops, with PostgREST's error bodies. While a workshop's access is closed,
// choosing it (the workshop list) and the sync writes are refused with kira-access-none.
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Rows
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/rest/v1/{table}", (string table, HttpRequest request) =>
        {
            if (store.User(request) is not { } user) return Error(401, "PGRST301", "JWT expired or invalid");
            if (!store.Tables.ContainsKey(table)) return Error(404, "42P01", $"relation \"{table}\" does not exist");
            lock (store.Gate)
            {
                if (table == "workshops" && !user.Workshops.Any(store.OpenAccess.Contains)) return Closed();
                if (Unsupported(request.Query) is { } bad) return bad;
                // The select list is split on commas only, with no embedding, renaming or casts. A
                // column the row lacks comes back as null, where PostgREST answers an unknown
                // column with an error.
                var columns = request.Query["select"].ToString() is { Length: > 0 } select && select != "*" ? select.Split(',') : null;
                var rows = Visible(store, user, table)
                    .Where(r => Matches(r, request.Query))
                    .Select(r => (JsonNode?)(columns is null ? r.DeepClone() : new JsonObject(columns.Select(c => KeyValuePair.Create(c, r[c]?.DeepClone())))));
                return Results.Json(new JsonArray(rows.ToArray()));
            }
        });
        app.MapPost("/rest/v1/{table}", (string table, HttpRequest request, JsonNode body) =>
        {
            if (store.User(request) is not { } user) return Error(401, "PGRST301", "JWT expired or invalid");
            if (!store.Tables.ContainsKey(table) || table is "workshops" or "notices") return Error(404, "42P01", $"relation \"{table}\" does not exist");
            var ignore = request.Headers["Prefer"].ToString().Contains("resolution=ignore-duplicates");
            lock (store.Gate)
            {
                var rows = (body as JsonArray)?.Select(r => r!.AsObject()).ToArray() ?? [body.AsObject()];
                // Rows are written one at a time, so rows stored before a refused or duplicate row
                // stay stored. PostgREST runs a bulk insert in one transaction and keeps none of
                // them.
                foreach (var row in rows)
                {
                    if (Refusal(store, user, row["workshop_id"]) is { } refused) return refused;
                    // Without ignore-duplicates, an existing id is a duplicate too.
                    if (!ignore && Visible(store, user, table).Any(r => Same(r["id"], row["id"]))) return Duplicate("id");
                    var stored = (JsonObject)row.DeepClone();
                    // The table's own default, as KIRA's database sets it.
                    if (table == "memories") stored["updated_at"] ??= DateTimeOffset.UtcNow;
                    if (store.Upsert(table, stored, false) is { } key) return Duplicate(key);
                }
            }
            // A Prefer header asking for return=representation is not read; the answer is always
            // an empty 201.
            return Results.StatusCode(201);
        });
        app.MapMethods("/rest/v1/{table}", ["PATCH"], (string table, HttpRequest request, JsonObject patch) =>
        {
            if (store.User(request) is not { } user) return Error(401, "PGRST301", "JWT expired or invalid");
            if (!store.Tables.ContainsKey(table) || table is "workshops" or "notices") return Error(404, "42P01", $"relation \"{table}\" does not exist");
            if (Unsupported(request.Query) is { } bad) return bad;
            lock (store.Gate)
            {
                var rows = Visible(store, user, table).Where(r => Matches(r, request.Query)).ToArray();
                // As with inserts, rows patched before a refusal keep their changes, unlike
                // PostgREST's single transactional update.
                foreach (var row in rows)
                {
                    if (Refusal(store, user, row["workshop_id"]) is { } refused) return refused;
                    foreach (var (column, value) in patch) row[column] = value?.DeepClone();
                    if (table == "memories") row["updated_at"] = DateTimeOffset.UtcNow;
                }
            }
            return Results.NoContent();
        });
        app.MapPost("/rest/v1/rpc/{name}", (string name, HttpRequest request, JsonObject body) =>
        {
            if (store.User(request) is not { } user) return Error(401, "PGRST301", "JWT expired or invalid");
            lock (store.Gate) return Rpc(store, user, name, body);
        });
    }

    private static IResult Rpc(Store store, Account user, string name, JsonObject body)
    {
        // The sync RPCs take p_-prefixed arguments and keep them as the row's columns.
        var row = new JsonObject(body.Select(a => KeyValuePair.Create(a.Key.StartsWith("p_") ? a.Key[2..] : a.Key, a.Value?.DeepClone())));
        var table = name switch
        {
            "sync_vehicle" => "vehicles", "sync_diagnostic" => "diagnostics", "sync_photo" => "photos",
            "sync_case_work" => "case_work", "record_consultation" => "consultations", _ => null,
        };
        if (table is not null)
        {
            if (Refusal(store, user, row["workshop_id"]) is { } refused) return refused;
            switch (name)
            {
                // One vehicle per VIN in a workshop: the existing one keeps its id.
                case "sync_vehicle":
                    row["id"] = Visible(store, user, "vehicles").FirstOrDefault(v => Same(v["workshop_id"], row["workshop_id"]) && Same(v["vin"], row["vin"]))?["id"]?.DeepClone()
                        ?? Guid.NewGuid();
                    break;
                case "sync_case_work":
                    row["source_modified_at"] = row["modified_at"]?.DeepClone();
                    break;
                case "record_consultation":
                    row["id"] = row["turn_id"]?.DeepClone();
                    break;
            }
            if (store.Upsert(table, row, true) is { } key) return Duplicate(key);
            return name == "sync_vehicle" ? Results.Json(row["id"]) : Results.NoContent();
        }
        switch (name)
        {
            case "kira_case_state":
                var id = row["diagnostic"];
                return Results.Json(new JsonObject
                {
                    ["diagnostic"] = Visible(store, user, "diagnostics").FirstOrDefault(d => Same(d["id"], id))?.DeepClone(),
                    ["photos"] = new JsonArray(Visible(store, user, "photos").Where(p => Same(p["diagnostic_id"], id)).Select(p => p.DeepClone()).ToArray()),
                    ["case_work"] = new JsonArray(Visible(store, user, "case_work").Where(w => Same(w["diagnostic_id"], id)).Select(w => w.DeepClone()).ToArray()),
                });
            case "my_notices":
                return Results.Json(new JsonArray(Visible(store, user, "notices")
                    .Where(n => !store.Seen.Contains((user.Id, n["id"]!.GetValue<long>())))
                    .Select(n => (JsonNode?)new JsonObject { ["id"] = n["id"]!.DeepClone(), ["text"] = n["text"]?.DeepClone(), ["created_at"] = n["created_at"]?.DeepClone() })
                    .ToArray()));
            case "notice_seen":
                store.Seen.Add((user.Id, row["id"]!.GetValue<long>()));
                return Results.NoContent();
            case "my_workshop_access":
                return Results.Json(new JsonObject { ["state"] = user.Workshops.Any(store.OpenAccess.Contains) ? "active" : "none" });
            default:
                return Owner.Rpc(store, user, name, body) ?? Error(404, "PGRST202", $"Could not find the function public.{name}");
        }
    }

    // The client filters with column=eq.value only.
    private static IResult? Unsupported(IQueryCollection query)
        => query.FirstOrDefault(q => q.Key != "select" && !q.Value.ToString().StartsWith("eq.")) is { Key: not null } bad
            ? Error(400, "PGRST100", $"unsupported filter on {bad.Key}") : null;

    private static bool Matches(JsonObject row, IQueryCollection query)
        => query.Where(q => q.Key != "select").All(q => Same(row[q.Key], q.Value.ToString()[3..]));

    // Row-level security: a user sees the rows of their own workshops only.
    private static IEnumerable<JsonObject> Visible(Store store, Account user, string table)
        => store.Tables[table].Where(r => user.Workshops.Any(w => Same(r[table == "workshops" ? "id" : "workshop_id"], w.ToString())));

    // A write outside the user's workshops breaks row-level security (42501); one into a
    // workshop whose access is closed is refused the way KIRA's trigger does.
    private static IResult? Refusal(Store store, Account user, JsonNode? workshop)
        => !Guid.TryParse(Store.Text(workshop), out var id) || !user.Workshops.Contains(id)
            ? Error(403, "42501", "new row violates row-level security policy")
            : store.OpenAccess.Contains(id) ? null : Closed();

    private static bool Same(JsonNode? a, JsonNode? b) => Same(a, Store.Text(b));
    /// <summary>
    /// Values are compared as text ignoring case. So eq filters and id checks can match values that
    /// PostgREST's case-sensitive eq on text columns would not.
    /// </summary>
    private static bool Same(JsonNode? a, string? b) => Store.Text(a) is { } text && string.Equals(text, b, StringComparison.OrdinalIgnoreCase);

    private static IResult Closed() => Error(400, "P0001", "kira-access-none");
    private static IResult Duplicate(string key) => Error(409, "23505", $"duplicate key value violates unique constraint ({key})");

    public static IResult Error(int status, string code, string message)
        => Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = null, ["hint"] = null }, statusCode: status);
}
