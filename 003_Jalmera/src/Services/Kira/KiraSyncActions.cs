/*
 * Carries owner orders, case uploads and billing checks to KIRA, each through the client from
 * Client() and a session from SessionAsync. OwnerAsync turns an owner tool name and JSON arguments
 * into an RPC route and a body that always carries the in-memory owner token, and reports
 * KiraException failures as status strings instead of throwing. UploadAsync sends one case and
 * then records its modification time in State under _stateGate. SubscriptionAsync reads the
 * billing status and updates AccessState, raising Changed only when the refusal value moves.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmera.Services.Kira;

public sealed partial class KiraSync : IDisposable
{
    // Owner orders. Jalmera carries what the owner says — the tool, the
    // arguments, the owner's own words — and never decides what KIRA does
    // with them. The session is kept in ram only (_ownerToken): when KIRA
    // says it is gone, it is dropped and the owner is asked again.
    public async Task<string> OwnerAsync(string tool, string arguments, string? words, CancellationToken token)
    {
        string? ownerToken;
        // The token is copied under _ownerGate into a local, so a later clear by another call does
        // not change what this call sends.
        lock (_ownerGate) ownerToken = OwnerActive ? _ownerToken : null;
        if (ownerToken is null)
            return OwnerStatus("owner-session-closed", "Owner mode is not open in Jalmera: the owner must enter their owner password in Jalmera.");
        JsonObject body;
        // Empty or whitespace arguments count as "{}", and valid JSON that is not an object, such
        // as an array, becomes an empty object rather than an error.
        try { body = JsonNode.Parse(string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return OwnerStatus("invalid-arguments", "The arguments are not valid JSON."); }

        // Each known tool maps to a route of the same name, and every body is built fresh, so the
        // caller's arguments can never replace the token. An unknown tool yields an empty route,
        // which is rejected before any call.
        var (route, args) = tool switch
        {
            "owner_pending" => ("owner_pending", new JsonObject
            {
                ["token"] = ownerToken,
                ["kind"] = Str(body, "kind") is { Length: > 0 } kind ? kind : null,
                ["max_items"] = body["max_items"]?.DeepClone() ?? body["limit"]?.DeepClone() ?? 8, // the voice tool says "limit"
            }),
            "owner_decide" => ("owner_decide", new JsonObject
            {
                ["token"] = ownerToken,
                ["kind"] = Str(body, "kind"),
                ["item"] = Str(body, "item"),
                ["decision"] = Str(body, "decision"),
                ["note"] = Str(body, "note"),
            }),
            "owner_order" => ("owner_order", new JsonObject
            {
                ["token"] = ownerToken,
                ["kind"] = Str(body, "kind"),
                ["args"] = body["args"]?.DeepClone() ?? new JsonObject(),
                ["source"] = "jalmera", // the tool's own: the body may not pick it
            }),
            "owner_orders" => ("owner_orders", new JsonObject
            {
                ["token"] = ownerToken,
                ["task"] = Guid.TryParse(Str(body, "task"), out var ownTask) ? ownTask : null,
                ["max_items"] = 8,
            }),
            "owner_order_cancel" => ("owner_order_cancel", new JsonObject
            {
                ["token"] = ownerToken,
                ["task"] = Guid.TryParse(Str(body, "task"), out var dropped) ? dropped : null,
            }),
            "owner_spend_grant" => ("owner_spend_grant", new JsonObject
            {
                ["token"] = ownerToken,
                ["goal"] = Str(body, "goal"),
                ["words"] = words,
                ["task_ref"] = Str(body, "task") is { Length: > 0 } task ? task : null,
            }),
            _ => ("", new JsonObject()),
        };
        // Gives null when the key is absent or holds JSON null.
        static string? Str(JsonObject body, string key) => body[key]?.GetValue<string>();
        if (route.Length == 0) return OwnerStatus("invalid-tool", "Unknown owner tool.");
        // Checked after the route is known but before any call, so a grant without words never
        // reaches KIRA.
        if (tool == "owner_spend_grant" && string.IsNullOrWhiteSpace(words))
            return OwnerStatus("no-owner-words", "Nothing was recorded: the authorization needs the owner's own words in this turn.");

        try
        {
            var client = Client();
            // The owner token travels inside args, while the session from SessionAsync authorizes
            // the request itself.
            var node = await client.RpcAsync(route, args, await SessionAsync(token), token);
            var finding = node as JsonObject;
            // Only the reply's status field is logged, never the whole reply.
            Log(route, null, $"status={finding?["status"]?.GetValue<string>()}");
            // A null reply becomes an error status, so the caller always gets a string.
            return node?.ToJsonString() ?? OwnerStatus("error", "KIRA returned nothing.");
        }
        catch (KiraException exception) when (exception.Code == "42501")
        {
            // Expired, or signed off somewhere else: only the owner's
            // password opens it again, in Jalmera.
            lock (_ownerGate) _ownerToken = null;
            // Raised after the lock is released, so listeners can read the owner state without
            // waiting on _ownerGate.
            OwnerChanged?.Invoke();
            return OwnerStatus("owner-session-closed", "KIRA closed the owner session (expired or signed out elsewhere). Nothing was done; the owner must enter the password again.");
        }
        catch (KiraException exception)
        {
            // Any other KIRA code leaves the owner session open; only the code is logged.
            Log(route, null, $"error {exception.Code}");
            return OwnerStatus("error", $"KIRA refused it ({exception.Code}): nothing was confirmed.");
        }
    }

    // Uploads one case: its vehicle first when the truck has a VIN, then the
    // diagnostic itself, and records the case as synced at its modification time.
    private async Task UploadAsync(KiraClient client, CaseFile c, Guid workshop, string access, CancellationToken token)
    {
        // Stays null when the truck has no VIN, so the diagnostic is sent without a vehicle link.
        JsonNode? vehicleId = null;
        if (!string.IsNullOrWhiteSpace(c.Truck.Vin))
        {
            var node = await client.RpcAsync("sync_vehicle", new JsonObject
            {
                ["p_workshop_id"] = workshop,
                ["p_vin"] = c.Truck.Vin,
                ["p_plate"] = c.Truck.Plate,
                ["p_make_model"] = c.Truck.MakeModel,
                ["p_model_year"] = c.Truck.Year,
                ["p_engine"] = c.Truck.Engine,
            }, access, token);
            vehicleId = node;
        }
        // Only a string reply from sync_vehicle is passed on as p_vehicle_id; a number, an object
        // or no reply sends null.
        await client.RpcAsync("sync_diagnostic", new JsonObject
        {
            ["p_id"] = c.Id,
            ["p_workshop_id"] = workshop,
            ["p_description"] = c.Description,
            ["p_notes"] = c.Notes,
            ["p_mileage"] = c.Truck.Mileage,
            ["p_truck"] = JsonSerializer.SerializeToNode(c.Truck),
            ["p_vehicle_id"] = vehicleId is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null,
            ["p_closed_at"] = c.ClosedAt,
            ["p_created_at"] = c.CreatedAt,
            ["p_modified_at"] = c.ModifiedAt,
        }, access, token);
        // This runs only after both calls return, so a throw leaves the case unrecorded and it is
        // not marked as synced at this time.
        lock (_stateGate)
        {
            // Keyed by case Id, so a re-upload overwrites the earlier time instead of adding an
            // entry.
            State.Cases[c.Id] = c.ModifiedAt;
            SaveState();
        }
    }

    /// Asks KIRA's billing whether this customer can still attach new cases,
    /// and raises Changed when the refusal state is not the one held before.
    public async Task<KiraSubscription> SubscriptionAsync(CancellationToken token = default)
    {
        var client = Client();
        var node = await client.BillingAsync("status", new JsonObject(), await SessionAsync(token), token);
        var access = node["access"];
        var state = node["state"]?.GetValue<string>() ?? "unknown";
        // Access counts as open only when the field is literally true; a missing field means
        // closed.
        var open = access?["open"]?.GetValue<bool>() == true;
        var status = access?["status"]?.GetValue<string>();
        var used = Dat(access?["expires_at"]);
        var through = Dat(node["current_period_end"]);
        var cancelAt = Dat(node["ends_at"]);
        var ended = Dat(node["ended_at"]);
        var email = node["email"]?.GetValue<string>();
        var workshop = node["workshop"]?.GetValue<string>();
        var includes = node["exempt"]?.GetValue<bool>() == true;
        var handles = node["can_manage"]?.GetValue<bool>() == true;
        var environment = node["environment"]?.GetValue<string>() ?? "";
        // With an amount of 2900 the price becomes 2900 / 100m = 29.00; a missing plan gives 0 and
        // "usd".
        var cents = node["plan"]?["amount"]?.GetValue<int>() ?? 0;
        var currency = node["plan"]?["currency"]?.GetValue<string>() ?? "usd";
        var s = new KiraSubscription(
            state, open, status, used, through, cancelAt, ended, email,
            workshop, includes, handles, environment, cents / 100m, currency);
        // Closed and not exempt: an access still marked active has expired.
        var refusal = !s.AccessOpen && !s.Exempt
            ? s.AccessStatus == "active" ? "expired" : s.AccessStatus ?? "none"
            : null;
        // Worked through: open false, not exempt and status "active" give "expired"; status
        // "past_due" gives "past_due"; no status gives "none"; open or exempt gives null. Changed
        // fires only when this value differs from the one already held.
        if (AccessState != refusal)
        {
            AccessState = refusal;
            Changed?.Invoke();
        }
        // Only the billing state is logged, not the email or workshop.
        Log("subscription", null, s.State);
        return s;
    }
}
