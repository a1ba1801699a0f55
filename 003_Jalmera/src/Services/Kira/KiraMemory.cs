using System.Text.RegularExpressions;
namespace Jalmera.Services.Kira;

// Continuity is a workshop learning problem, not a chat-transcript problem. The
// model should normally converse while app-owned systems preserve durable facts,
// make deterministic lookups, and spend tokens only when Kira must reason.
// Pending rows are deliberately In-flight until the server confirms persistence;
// failed or empty extraction never becomes local truth.
public sealed class KiraMemory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid WorkshopId { get; set; }
    public Guid? UserId { get; set; }
    public string Scope { get; set; } = "diagnostic"; // workshop, technician, vehicle, diagnostic
    public Guid? VehicleId { get; set; }
    public Guid? DiagnosticId { get; set; }
    /// <summary>
    /// The VIN identifies the vehicle across both sides.
    /// </summary>
    public string Vin { get; set; } = "";
    public string Content { get; set; } = "";
    public string Certainty { get; set; } = "fact";
    /// <summary>
    /// Defaults to approved, so a row that should wait for the server must be set to pending on
    /// purpose.
    /// </summary>
    public string Review { get; set; } = "approved"; // approved, pending, rejected, archived
    public string Source { get; set; } = "user";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ArchivedAt { get; set; }
    public bool Dirty { get; set; }
    public bool Remote { get; set; }

    /// <summary>
    /// Trimming, folding runs of whitespace and lowercasing make "Bad  Pump" and "bad pump" share
    /// one key, so the same fact is kept once.
    /// </summary>
    /// <summary>The content as one line, as it is shown and said.</summary>
    public string DisplayText => Regex.Replace(Content.Trim(), @"\s+", " ");

    public string Key => Regex.Replace(Content.Trim(), @"\s+", " ").ToLowerInvariant();
}

public sealed class KiraMemoryCache
{
    public List<KiraMemory> Items { get; set; } = [];
    // Last-known plate is only a database-filename assist. VIN remains the
    // identity key and is resolved again when either side finally syncs.
    public Dictionary<Guid, string> Vehicles { get; set; } = [];
}
