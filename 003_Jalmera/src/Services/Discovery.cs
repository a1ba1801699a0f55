namespace Jalmera.Services;

/// <summary>One file inside another device's offer.</summary>
public sealed record IncomingFile(string Id, string FileName, long Size, string FileType, string Sha256);

/// <summary>
/// Groups the files another device offers for one case together with the sender's label.
/// </summary>
public sealed record IncomingOffer(System.Guid CaseId, string Sender, System.Collections.Generic.IReadOnlyList<IncomingFile> Files);
