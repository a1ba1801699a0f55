namespace Jalmera.Backend;

/// <summary>
/// The per-request relay values the host's filter sets and the provider reads. AsyncLocal keeps
/// them with the request across awaits.
/// </summary>
public static class RelayAccess
{
    /// <summary>The request's KIRA access token (X-Kira-Access), or null.</summary>
    public static readonly AsyncLocal<string?> Current = new();
    /// <summary>The voice session the request's path names, or null.</summary>
    public static readonly AsyncLocal<Guid?> Session = new();
}
