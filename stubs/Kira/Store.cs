// Stand-in for KIRA's database: accounts, their workshops and each workshop's access, and the
// rows of the tables the client syncs, all in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public sealed record Account(Guid Id, string Email, string? Password, List<Guid> Workshops);

public sealed class Store
{
    public static readonly string[] TableNames =
        ["vehicles", "diagnostics", "photos", "conversations", "messages", "consultations", "memories", "case_work", "notices", "workshops"];

    // A second row with the same values in these columns is a 23505, as a unique index would give.
    private static readonly Dictionary<string, string[]> NaturalKeys = new()
    {
        ["vehicles"] = ["workshop_id", "vin"],
        ["memories"] = ["workshop_id", "scope", "user_id", "vehicle_id", "diagnostic_id", "content"],
    };

    public object Gate { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (Account User, DateTimeOffset Expires)> Tokens { get; } = [];
    public Dictionary<string, Account> RefreshTokens { get; } = [];
    public Dictionary<string, (string Code, DateTimeOffset Expires)> Codes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<Guid> OpenAccess { get; } = [];
    public Dictionary<string, List<JsonObject>> Tables { get; } = TableNames.ToDictionary(t => t, _ => new List<JsonObject>());
    public Dictionary<string, (byte[] Bytes, string ContentType)> Objects { get; } = [];
    public HashSet<(Guid User, long Notice)> Seen { get; } = [];
    /// <summary>The usage items the relay metered, with the user they were metered for.</summary>
    public List<(Guid User, JsonNode? Item)> Usage { get; } = [];
    // The workshop API's data (Workshop.cs) and owner mode (Owner.cs).
    public Dictionary<Guid, JsonObject> Library { get; } = [];
    public Dictionary<Guid, string> OwnerPasswords { get; } = [];
    public Dictionary<string, (Guid Workshop, DateTimeOffset Expires)> OwnerTokens { get; } = [];
    public Dictionary<Guid, int> OwnerFailures { get; } = [];
    public Dictionary<Guid, DateTimeOffset> OwnerLocks { get; } = [];
    public List<JsonObject> Orders { get; } = [];

    /// <summary>The account behind the request's bearer token, while the token lives.</summary>
    public Account? User(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        lock (Gate)
            return header.StartsWith("Bearer ") && Tokens.TryGetValue(header[7..], out var session) && session.Expires > DateTimeOffset.UtcNow
                ? session.User : null;
    }

    public Account AddAccount(string email, string? password, string workshop, string kind)
    {
        var account = new Account(Guid.NewGuid(), email.Trim(), password, [AddWorkshop(workshop, kind)]);
        Accounts[account.Email] = account;
        return account;
    }

    public Guid AddWorkshop(string name, string kind)
    {
        var id = Guid.NewGuid();
        Tables["workshops"].Add(new JsonObject { ["id"] = id, ["name"] = name, ["kind"] = kind });
        return id;
    }

    /// <summary>A string column's text, or the JSON of any other value.</summary>
    public static string? Text(JsonNode? node)
        => node is null ? null : node.GetValueKind() == JsonValueKind.String ? node.Deserialize<string>() : node.ToJsonString();

    /// <summary>
    /// Inserts the row, or with <paramref name="replace"/> overwrites the one with its id; with
    /// neither, an existing id is left alone. Returns the natural key it collides with, if any.
    /// </summary>
    public string? Upsert(string table, JsonObject row, bool replace)
    {
        var rows = Tables[table];
        var id = Text(row["id"]);
        var index = rows.FindIndex(r => string.Equals(Text(r["id"]), id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && !replace) return null;
        if (NaturalKeys.TryGetValue(table, out var key) && rows.Any(r => !string.Equals(Text(r["id"]), id, StringComparison.OrdinalIgnoreCase)
                && key.All(c => string.Equals(Text(r[c]), Text(row[c]), StringComparison.OrdinalIgnoreCase))))
            return string.Join(",", key);
        if (index >= 0) rows[index] = row; else rows.Add(row);
        return null;
    }
}
