namespace Jalmera.Services.Updates;

/// <summary>Signed immutable release metadata.</summary>
public sealed record UpdateManifest(
    string Channel,
    Version Version,
    string Package,
    long Size,
    string Sha256,
    string Notes);

/// <summary>Raised when an update is rejected.</summary>
public sealed class UpdateRejected(string code) : Exception(code);
