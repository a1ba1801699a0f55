// Stand-in for KIRA's billing and access-request functions (/functions/v1/billing/<route>,
// /functions/v1/access-request): a plain stand-in that answers unpaid. No workshop's access is
// ever open here (open:false, exempt:false), no route returns a payment page, and nobody
// approves an access request; only a test's own /test route opens access.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Billing
{
    public static void Map(WebApplication app, Store store)
    {
        var requests = new Dictionary<string, string>();
        app.MapPost("/functions/v1/billing/{route}", (string route, HttpRequest request, JsonObject body) =>
        {
            if (route == "register") return Register(store, body);
            if (store.User(request) is not { } user) return Error(401, "unauthorized");
            lock (store.Gate)
            {
                var open = user.Workshops.Any(store.OpenAccess.Contains);
                return route switch
                {
                    "email-verified" => Results.Json(new JsonObject { ["status"] = "ok" }),
                    "status" => Results.Json(new JsonObject
                    {
                        ["state"] = open ? "active" : "none",
                        ["access"] = new JsonObject { ["open"] = open, ["status"] = open ? "active" : "none", ["expires_at"] = null },
                        ["exempt"] = false, ["can_manage"] = true, ["environment"] = "test", ["email"] = user.Email,
                        ["workshop"] = store.Tables["workshops"].FirstOrDefault(w => Store.Text(w["id"]) == user.Workshops[0].ToString())?["name"]?.DeepClone(),
                        ["plan"] = new JsonObject { ["amount"] = 3999, ["currency"] = "usd" },
                    }),
                    "checkout" or "portal" or "retry" => Error(503, "billing-not-configured"),
                    "cancel" => Results.Json(new JsonObject { ["status"] = "no-subscription" }),
                    _ => Error(404, "unknown-route"),
                };
            }
        });
        app.MapPost("/functions/v1/access-request", (JsonObject body) =>
        {
            if (Invalid(body) is { } field) return Results.Json(new JsonObject { ["status"] = "invalid", ["field"] = field });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (requests) requests[token] = "pending";
            return Results.Json(new JsonObject { ["status"] = "pending", ["token"] = token });
        });
        app.MapPost("/functions/v1/access-request/status", (JsonObject body) =>
        {
            lock (requests)
                return Results.Json(new JsonObject { ["status"] = requests.GetValueOrDefault(Store.Text(body["token"]) ?? "", "unknown") });
        });
    }

    // A new account with its own workshop, signed in at once; an e-mail already known is "exists".
    private static IResult Register(Store store, JsonObject body)
    {
        lock (store.Gate)
        {
            // A known e-mail answers exists whatever the workshop field holds: the page sends it alone.
            var email = Store.Text(body["email"]) ?? "";
            if (email.Contains('@') && store.Accounts.ContainsKey(email)) return Results.Json(new JsonObject { ["status"] = "exists" });
            if (Invalid(body) is { } field) return Results.Json(new JsonObject { ["status"] = "invalid", ["field"] = field });
            var account = store.AddAccount(email, null, Store.Text(body["workshop"])!.Trim(), "workshop");
            return Results.Json(new JsonObject { ["status"] = "ok", ["session"] = Auth.Issue(store, account) });
        }
    }

    private static string? Invalid(JsonObject body)
        => !(Store.Text(body["email"]) ?? "").Contains('@') ? "email"
            : string.IsNullOrWhiteSpace(Store.Text(body["workshop"])) ? "workshop" : null;

    private static IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
}
