// Stand-in for KIRA's sign-in service (Supabase GoTrue, /auth/v1): a plain stand-in. It knows
// the accounts a test, sign-up or billing registration creates, issues and checks its own
// tokens, and keeps the e-mailed codes it generates where only a test's route can read them.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Auth
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/auth/v1/token", (string grant_type, JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (grant_type == "password")
                    return store.Accounts.TryGetValue(Store.Text(body["email"]) ?? "", out var account) && account.Password is { } password
                        && password == Store.Text(body["password"])
                        ? Session(store, account) : Error(400, "invalid_credentials", "Invalid login credentials");
                // Refresh tokens are used once; the new session carries the next one.
                if (grant_type == "refresh_token" && store.RefreshTokens.Remove(Store.Text(body["refresh_token"]) ?? "", out var owner))
                    return Session(store, owner);
                return Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid Refresh Token" }, statusCode: 400);
            }
        });
        app.MapPost("/auth/v1/signup", (JsonObject body) =>
        {
            var email = Store.Text(body["email"]) ?? "";
            var password = Store.Text(body["password"]) ?? "";
            if (!email.Contains('@') || password.Length < 6) return Error(422, "validation_failed", "Email and a password of 6 characters are required");
            lock (store.Gate)
                return store.Accounts.ContainsKey(email)
                    ? Error(422, "user_already_exists", "User already registered")
                    : Session(store, store.AddAccount(email, password, email, "personal"));
        });
        app.MapPost("/auth/v1/logout", (HttpRequest request) =>
        {
            if (store.User(request) is not { } user) return Error(401, "bad_jwt", "invalid JWT");
            // A global sign-out: every token of the account stops working.
            lock (store.Gate)
            {
                // GoTrue's access tokens are JWTs that stay valid until they expire. Here the
                // access tokens are dropped along with the refresh tokens, so they fail at once.
                // No scope query is read either, so every logout is global.
                foreach (var token in store.Tokens.Where(t => t.Value.User == user).Select(t => t.Key).ToArray()) store.Tokens.Remove(token);
                foreach (var token in store.RefreshTokens.Where(t => t.Value == user).Select(t => t.Key).ToArray()) store.RefreshTokens.Remove(token);
            }
            return Results.NoContent();
        });
        app.MapPost("/auth/v1/otp", (JsonObject body) =>
        {
            var email = Store.Text(body["email"]) ?? "";
            lock (store.Gate)
            {
                // GoTrue refuses an unknown e-mail this way only when create_user is false. Here
                // the body's create_user is never read, and no account is ever created through
                // this route.
                if (!store.Accounts.ContainsKey(email)) return Error(422, "otp_disabled", "Signups not allowed for otp");
                store.Codes[email] = (RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), DateTimeOffset.UtcNow.AddMinutes(10));
            }
            return Results.Json(new JsonObject());
        });
        app.MapPost("/auth/v1/verify", (JsonObject body) =>
        {
            var email = Store.Text(body["email"]) ?? "";
            lock (store.Gate)
            {
                // The body's type field, which GoTrue requires, is not read; only the e-mail and
                // the token decide the answer.
                if (!store.Codes.TryGetValue(email, out var sent) || sent.Expires < DateTimeOffset.UtcNow || sent.Code != Store.Text(body["token"]))
                    return Error(403, "otp_expired", "Token has expired or is invalid");
                store.Codes.Remove(email);
                return Session(store, store.Accounts[email]);
            }
        });
    }

    /// <summary>
    /// Routes only a test's own stand-in has: make an account with its workshop, give it one
    /// more, read the last e-mailed code, and open or close a workshop's access (billing never
    /// opens it).
    /// </summary>
    public static void MapTest(WebApplication app, Store store)
    {
        app.MapPost("/test/accounts", (JsonObject body) =>
        {
            lock (store.Gate)
            {
                var account = store.AddAccount(Store.Text(body["email"])!, Store.Text(body["password"]), Store.Text(body["workshop"]) ?? "Taller", "personal");
                return Results.Json(new JsonObject { ["user_id"] = account.Id, ["workshop_id"] = account.Workshops[0] });
            }
        });
        app.MapPost("/test/accounts/{email}/workshops", (string email, JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (!store.Accounts.TryGetValue(email, out var account)) return Results.NotFound();
                account.Workshops.Add(store.AddWorkshop(Store.Text(body["name"]) ?? "Taller", Store.Text(body["kind"]) ?? "workshop"));
                return Results.Json(new JsonObject { ["workshop_id"] = account.Workshops[^1] });
            }
        });
        app.MapGet("/test/codes/{email}", (string email) =>
        {
            lock (store.Gate)
                return store.Codes.TryGetValue(email, out var sent) ? Results.Json(new JsonObject { ["code"] = sent.Code }) : Results.NotFound();
        });
        app.MapPost("/test/access/{workshop:guid}", (Guid workshop, JsonObject body) =>
        {
            lock (store.Gate)
                if (body["open"]?.GetValue<bool>() == true) store.OpenAccess.Add(workshop); else store.OpenAccess.Remove(workshop);
            return Results.NoContent();
        });
    }

    private static IResult Session(Store store, Account account) => Results.Json(Issue(store, account));

    /// <summary>A new GoTrue session for the account (called under the store's gate).</summary>
    public static JsonObject Issue(Store store, Account account)
    {
        // GoTrue issues signed JWTs. These are random opaque strings that only mean something as
        // keys in the store's token tables.
        var access = "kat_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var refresh = "krt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var expires = DateTimeOffset.UtcNow.Add(Lifetime);
        store.Tokens[access] = (account, expires);
        store.RefreshTokens[refresh] = account;
        return new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = (int)Lifetime.TotalSeconds,
            ["expires_at"] = expires.ToUnixTimeSeconds(), ["refresh_token"] = refresh,
            ["user"] = new JsonObject { ["id"] = account.Id, ["email"] = account.Email },
        };
    }

    private static IResult Error(int status, string code, string message)
        => Results.Json(new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = message }, statusCode: status);
}
