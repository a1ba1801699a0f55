namespace Jalmera.Services.Kira;

// Everything one exchange moved, and what went wrong - so the window can
// say so instead of letting work silently stay on this PC alone.
public sealed record KiraSyncResult(
    int Cases,
    int Photos,
    int Messages,
    int PulledCases,
    int PulledPhotos,
    int Errors,
    bool Offline,
    string Error = null)
{
    /// <summary>
    /// A run counts as complete only with no per-item errors, a connection, and no overall error.
    /// </summary>
    public bool Complete => Errors == 0 && !Offline && Error == null;

    /// <summary>
    /// Offline wins over every other cause; a timeout is only reported when there is a connection.
    /// </summary>
    public string FailureStatus => Offline ? "offline" : Error == "timeout" ? "timeout" : Complete ? null : "error";
}
