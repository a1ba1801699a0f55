namespace Jalmera.Services.Kira;

// Persistent ledger next to the per-case folders: what the server has already
// confirmed (to skip), what is still owed (to retry), the token's identity,
// and the outbox of turns made with no connection.
public sealed class KiraSyncState
{
    public Guid? UserId { get; set; }
    public Guid? WorkshopId { get; set; }
    public string WorkshopName { get; set; }
    public DateTimeOffset? LastSync { get; set; }
    public string LastResult { get; set; }
    public Dictionary<Guid, DateTimeOffset> Cases { get; set; } = new();
    /// <summary>
    /// A changed hash means the photo bytes changed and the photo is owed to the server again.
    /// </summary>
    public Dictionary<Guid, string> Photos { get; set; } = new();   // id → bytes SHA-256
    public HashSet<Guid> Uploaded { get; set; } = [];
    public Dictionary<Guid, Guid> Conversations { get; set; } = new(); // case → conversation
    /// <summary>
    /// Conversations begun on this PC that the server has not confirmed yet, keyed as Conversations
    /// is.
    /// </summary>
    public Dictionary<Guid, Guid> NewConversations { get; set; } = new();
    /// <summary>
    /// Turns queue here in the order they were made, until the server accepts them.
    /// </summary>
    public List<KiraTurn> Outbox { get; set; } = [];
    public List<KiraTurn> RecentTurns { get; set; } = [];
    /// <summary>
    /// The key joins case, phase and item with slashes, so one failing item backs off without
    /// holding back the rest.
    /// </summary>
    public Dictionary<string, KiraRetry> Retries { get; set; } = []; // "case/phase/item"
    /// <summary>Cases as KIRA last returned them.</summary>
    public List<CaseFile> CaseFiles { get; set; } = [];
    public Guid? CurrentCaseId { get; set; }
}

public sealed class KiraTurn
{
    public Guid TurnId { get; set; } = Guid.NewGuid();
    public Guid CaseId { get; set; }
    public Guid? PhotoId { get; set; }
    public bool UsedScreenshot { get; set; }
    public bool ReplayAssistant { get; set; }
    public string Language { get; set; } = "es";
    public string Transcript { get; set; } = "";
    public string Reply { get; set; } = "";
    public string Evidence { get; set; }
    /// <summary>The kind of the assistant's message row, when the turn has one.</summary>
    public string? Kind { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class KiraRetry
{
    public int Attempts { get; set; }
    public DateTimeOffset Next { get; set; }
    public string Error { get; set; } = "";
}
