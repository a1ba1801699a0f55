using System.Text.Json.Nodes;
using Jalmera.Voice;

namespace Jalmera.Backend;

/// <summary>The model provider behind the voice routes.</summary>
public interface IConversationProvider
{
    bool Configured { get; }
    Task<VoiceTurnResponse> RespondAsync(ProviderTurn turn, CancellationToken cancellationToken);
    Task<RealtimeStartResponse> CreateRealtimeSecretAsync(ProviderRealtimeRequest request, CancellationToken cancellationToken);
    Task<JsonObject> WebSearchAsync(string query, string language, CancellationToken cancellationToken);
    /// <summary>
    /// Implementations must accept a null model; the interface leaves to each of them which model
    /// that stands for.
    /// </summary>
    Task<JsonObject> ReasonAsync(string instructions, JsonArray input, JsonArray tools, string? model, CancellationToken cancellationToken);
    Task ReportUsageAsync(JsonArray items, CancellationToken cancellationToken);
}
