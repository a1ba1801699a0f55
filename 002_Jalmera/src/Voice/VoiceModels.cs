/*
 * Immutable records describe a voice turn's input, its streamed events, its final response and any
 * failure; a failure can be thrown inside an exception so its stage and status reach the catcher.
 */
using System.Collections.Concurrent;

namespace Jalmera.Voice;

public sealed record VoiceTurnResponse(
    string Transcript,
    string Reply,
    byte[] Pcm,
    int SampleRate = 24000,
    VoicePhoto? UsedPhoto = null,
    bool NeedsScreenshot = false,
    bool UsedScreenshot = false,
    bool NoSpeech = false,
    string? Evidence = null);

public sealed record ProviderTurn(
    string Language,
    string Context,
    byte[] AudioWav,
    byte[] VisualPng,
    string? Transcript = null,
    bool AllowScreenshotRequest = true,
    Action<string>? OnTranscribed = null,
    Func<VoiceStreamEvent, CancellationToken, Task>? OnEvent = null);

/// <summary>
/// Every payload is optional, so one shape can carry a finished turn, audio bytes or a failure.
/// </summary>
public sealed record VoiceStreamEvent(
    string Type,
    VoiceTurnResponse? Turn = null,
    byte[]? Pcm = null,
    VoiceFailure? Failure = null,
    string? Stage = null,
    long ElapsedMilliseconds = 0,
    Guid TurnId = default);

public sealed record VoiceFailure(
    string Error,
    string Stage,
    int? ProviderStatus = null,
    string? Code = null);

/// <summary>
/// The exception message is the failure's Error text, while Failure keeps the whole record,
/// including Stage and the optional provider status.
/// </summary>
public sealed class VoiceServiceException(VoiceFailure failure) : Exception(failure.Error)
{
    public VoiceFailure Failure { get; } = failure;
}

public sealed record RealtimeStartRequest(Guid CaseId, string Context);
