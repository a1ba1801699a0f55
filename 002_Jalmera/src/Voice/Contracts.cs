using System;

namespace Jalmera.Voice;

/// <summary>
/// Health snapshot for the voice service. Every member after ProviderConfigured has a default, so a
/// caller that knows only the protocol and the two provider flags can still build it.
/// ConfigurationError stays null when there is nothing to report.
/// </summary>
public sealed record VoiceHealth(
    int Protocol,
    bool ProviderEnabled,
    bool ProviderConfigured,
    long CredentialVersion = 0,
    string? ConfigurationError = null,
    int ActiveSessions = 0,
    long BuildVersion = 0);

/// <summary>
/// A session is started for one case in one language. The returned SessionId identifies that
/// session.
/// </summary>
public sealed record StartVoiceRequest(Guid CaseId, string Language);
public sealed record StartVoiceResponse(Guid SessionId);

/// <summary>A photo chosen for a case, together with the hashes that bind its content.</summary>
/// <param name="Name">Display name of the photo.</param>
/// <param name="OriginalSha256">Hash of the submitted photo bytes.</param>
/// <param name="ImageSha256">Hash of the bound raster.</param>
public sealed record VoicePhoto(Guid CaseId, Guid AssetId, string Name, string OriginalSha256, string ImageSha256);

/// <summary>One completed utterance together with its refreshed visual.</summary>
/// <param name="AudioWav">Captured audio as WAV; null on text input.</param>
/// <param name="Context">Context text for this turn; null when there is none.</param>
/// <param name="VisualPng">A fresh PNG of the visual; may be null.</param>
/// <param name="Photo">Photo for this turn, if any.</param>
/// <param name="ContinueTurn">Id of a turn this one continues; null for a new turn.</param>
public sealed record VoiceTurnRequest(
    Guid CaseId,
    Guid TurnId,
    byte[]? AudioWav,
    string? Context,
    byte[]? VisualPng = null,
    VoicePhoto? Photo = null,
    Guid? ContinueTurn = null);
