using System.Text.Json;
using System.Text.Json.Nodes;
namespace Jalmera.Services.Kira;

// Durable work that must survive closing the screen or closing the program. A
// part charge found while nobody is operating depends on the office later loading
// the labor charge; that dependency is durable agent state, not the length of one
// conversation. The server still owns every vehicle fact it can see, so this
// index stores references and compact proposals rather than duplicating them.
public sealed class CaseWorkItem
{
    /// <summary>
    /// The id is made on this PC so the item can exist before the server ever sees it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "";        // confirmation, evidence, cost_template...
    public string Status { get; set; } = "";      // open, resolved, dismissed
    public string Summary { get; set; } = "";
    /// <summary>
    /// Kept as JSON text; read it through DetailObject rather than parsing it again.
    /// </summary>
    public string Detail { get; set; } = "{}";
    public string Source { get; set; } = "technician"; // technician, model, import, memory
    public Guid WorkshopId { get; set; }
    public Guid CaseId { get; set; }
    public string Said { get; set; }
    public Guid? PhotoId { get; set; }
    public Guid? TurnId { get; set; }
    public List<Guid> Related { get; set; } = [];
    public bool Dirty { get; set; }
    /// <summary>
    /// Dirty marks local edits still owed to the server.
    /// </summary>
    public bool Remote { get; set; }      // true once the server row has been confirmed
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Detail must hold JSON: JSON that is not an object yields an empty object, while text that is
    /// not JSON at all makes Parse throw.
    /// </summary>
    public JsonObject DetailObject() =>
        JsonNode.Parse(Detail) as JsonObject ?? [];
}

public sealed class CaseWorkCache
{
    public List<CaseWorkItem> Items { get; set; } = [];
}
