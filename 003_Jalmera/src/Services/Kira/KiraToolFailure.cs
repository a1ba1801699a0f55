using System.Text.Json;

namespace Jalmera.Services.Kira;

public static class KiraToolFailure
{
    /// <summary>
    /// Text shown as the tool output when KIRA retrieval fails. Every message says
    /// plainly that retrieval is incomplete, so the failure is not read as evidence
    /// that documentation is absent.
    /// </summary>
    public static string Message(string? status)
    {

        // Any status not listed, including null, falls to the generic error text, so an unknown
        // status still reads as incomplete retrieval rather than as no documentation.
        return status switch
        {
            "timeout"       => "The request exceeded its time limit. Retrieval is incomplete, not empty; do not claim KIRA is offline or that documentation is absent. Retry a search once with fewer terms, then explain what remains unknown.",
            "offline"       => "KIRA could not be reached over the network. Retrieval is incomplete; this says nothing about whether documentation exists. Use only explicitly available local case facts.",
            "rate_limited"  => "KIRA limited this request. Retrieval is incomplete; do not repeat immediately or claim there are no results.",
            _               => "KIRA returned an error. Retrieval is incomplete, not empty; do not infer that documentation is absent.",
        };
    }

    /// <summary>
    /// found is always false so a caller cannot read the failure as a successful empty search;
    /// retrieval_error carries the raw status, null when none was given.
    /// </summary>
    public static string Json(string? status) =>
        JsonSerializer.Serialize(new { retrieval_error = status, error = Message(status), found = false });
}
