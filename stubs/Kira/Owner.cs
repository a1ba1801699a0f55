// Stand-in for KIRA's owner-mode RPCs (/rest/v1/rpc/owner_*, approve_diagnostic_repair,
// review_memory): the owner password a test sets for a workshop opens an owner session whose
// token every owner call carries, and five wrong ones in a row lock the login for 15 minutes;
// pending items are the workshop's pending memories; orders and spend grants are kept as the
// owner gave them. An unknown or expired token is 42501.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Owner
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);
    private const int Attempts = 5;
    private static readonly TimeSpan Lock = TimeSpan.FromMinutes(15);

    private static DateTimeOffset? LockedUntil(Store store, Guid workshop)
        => store.OwnerLocks.TryGetValue(workshop, out var until) && until > DateTimeOffset.UtcNow ? until : null;

    private static IResult Locked(DateTimeOffset until) => Results.Json(new JsonObject { ["status"] = "locked", ["until"] = until.ToString("o") });

    /// <summary>The RPC's answer, or null when the name is not an owner RPC (called under the store's gate).</summary>
    public static IResult? Rpc(Store store, Account user, string name, JsonObject body)
    {
        var workshop = user.Workshops[0];
        if (name == "owner_login")
        {
            if (!store.OwnerPasswords.TryGetValue(workshop, out var password)) return Results.Json(new JsonObject { ["status"] = "no-password" });
            if (LockedUntil(store, workshop) is { } until) return Locked(until);
            if (password != Store.Text(body["password"]))
            {
                var failures = store.OwnerFailures[workshop] = store.OwnerFailures.GetValueOrDefault(workshop) + 1;
                if (failures < Attempts) return Results.Json(new JsonObject { ["status"] = "wrong-password", ["attempts_left"] = Attempts - failures });
                store.OwnerFailures.Remove(workshop);
                return Locked(store.OwnerLocks[workshop] = DateTimeOffset.UtcNow.Add(Lock));
            }
            store.OwnerFailures.Remove(workshop);
            var token = "kot_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var expires = DateTimeOffset.UtcNow.Add(Lifetime);
            store.OwnerTokens[token] = (workshop, expires);
            return Results.Json(new JsonObject { ["status"] = "ok", ["token"] = token, ["expires_at"] = expires.ToString("o") });
        }
        if (name == "owner_status")
            return Results.Json(new JsonObject
            {
                ["password_set"] = store.OwnerPasswords.ContainsKey(workshop),
                ["sessions_active"] = store.OwnerTokens.Count(t => t.Value.Workshop == workshop && t.Value.Expires > DateTimeOffset.UtcNow),
                ["locked_until"] = LockedUntil(store, workshop)?.ToString("o"), ["sms_recovery"] = new JsonObject { ["available"] = false },
            });
        if (!name.StartsWith("owner_") && name is not ("approve_diagnostic_repair" or "review_memory")) return null;
        var key = Store.Text(body["token"] ?? body["owner_token"]) ?? "";
        if (!store.OwnerTokens.TryGetValue(key, out var session) || session.Workshop != workshop || session.Expires <= DateTimeOffset.UtcNow)
            return Rows.Error(403, "42501", "owner session required");
        var memories = store.Tables["memories"].Where(m => Store.Text(m["workshop_id"]) == workshop.ToString());
        var orders = store.Orders.Where(o => Store.Text(o["workshop_id"]) == workshop.ToString());
        switch (name)
        {
            case "owner_logout_current":
                store.OwnerTokens.Remove(key);
                return Results.Json(new JsonObject { ["closed"] = 1 });
            case "owner_pending":
                var pending = memories.Where(m => Store.Text(m["review_status"]) == "pending" && m["archived_at"] is null).ToArray();
                return Results.Json(Store.Text(body["kind"]) is "memory"
                    ? new JsonObject { ["status"] = "ok", ["kind"] = "memory", ["items"] = new JsonArray(pending.Take(body["max_items"]?.GetValue<int>() ?? 8)
                        .Select(m => (JsonNode?)new JsonObject { ["id"] = m["id"]?.DeepClone(), ["content"] = m["content"]?.DeepClone() }).ToArray()) }
                    : new JsonObject { ["status"] = "ok", ["summary"] = new JsonObject { ["memory"] = pending.Length } });
            case "owner_decide":
                var item = memories.FirstOrDefault(m => Store.Text(m["id"]) == Store.Text(body["item"]));
                if (Store.Text(body["kind"]) != "memory" || item is null) return Results.Json(new JsonObject { ["status"] = "not-found" });
                item["review_status"] = Store.Text(body["decision"]) == "approved" ? "approved" : "rejected";
                return Results.Json(new JsonObject { ["status"] = "ok", ["item"] = item["id"]?.DeepClone(), ["review_status"] = item["review_status"]?.DeepClone() });
            case "review_memory":
                var reviewed = memories.FirstOrDefault(m => Store.Text(m["id"]) == Store.Text(body["memory_id"]));
                if (reviewed is null) return Results.Json(new JsonObject { ["status"] = "not-found" });
                reviewed["review_status"] = Store.Text(body["action"]) == "approved" ? "approved" : "rejected";
                return Results.Json(new JsonObject { ["status"] = "ok" });
            case "owner_order" or "owner_spend_grant":
                var order = new JsonObject(body.Where(p => p.Key != "token").Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())))
                {
                    ["task"] = Guid.NewGuid(), ["workshop_id"] = workshop, ["state"] = "received", ["what"] = name,
                };
                store.Orders.Add(order);
                return Results.Json(new JsonObject { ["status"] = "ok", ["task"] = order["task"]!.DeepClone(), ["state"] = "received" });
            case "owner_orders":
                return Results.Json(new JsonObject { ["status"] = "ok", ["orders"] = new JsonArray(orders
                    .Where(o => body["task"] is null || Store.Text(o["task"]) == Store.Text(body["task"])).Take(8).Select(o => (JsonNode?)o.DeepClone()).ToArray()) });
            case "owner_order_cancel":
                var cancelled = orders.FirstOrDefault(o => Store.Text(o["task"]) == Store.Text(body["task"]));
                if (cancelled is null) return Results.Json(new JsonObject { ["status"] = "not-found" });
                cancelled["state"] = "cancelled";
                return Results.Json(new JsonObject { ["status"] = "ok", ["task"] = cancelled["task"]!.DeepClone(), ["state"] = "cancelled" });
            default:
                return Rows.Error(404, "PGRST202", $"Could not find the function public.{name}");
        }
    }
}
