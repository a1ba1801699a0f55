namespace Jalmera.Services.Kira;

/// <summary>
/// An access request saved on this computer while it waits for the workshop's administrator.
/// </summary>
public sealed record KiraAccessRequest(string? Email, string? Workshop, string Status);
