/*
 * Holds a fixed set of optional measurements, identifiers and labels as one immutable value. Every
 * parameter is nullable and defaults to null, so a caller names only the values it has and the
 * rest stay null. The using directive brings in Guid for the identifier fields.
 */
using System;

namespace Jalmera.Voice
{
    /// <summary>
    /// As a sealed positional record, each parameter becomes an init-only property, and two
    /// instances are equal when every property is equal under its own type's equality. A
    /// with-expression copies an instance with chosen values changed. For example, new
    /// VoiceTraceMetrics(Rms: 0.2, Words: 3) leaves all other properties null.
    /// </summary>
    public sealed record VoiceTraceMetrics(
        double? Rms = null,
        int? CandidateMilliseconds = null,
        long? CaptureMilliseconds = null,
        bool? ClassifiedSpeech = null,
        int? PendingBuffers = null,
        long? PlaybackMilliseconds = null,
        int? AudioBytes = null,
        int? InputDevice = null,
        int? OutputDevice = null,
        int? InputEndpoint = null,
        int? OutputEndpoint = null,
        uint? NativeResult = null,
        bool? HandlePresent = null,
        int? QueuedFragments = null,
        long? Revision = null,
        int? HttpStatus = null,
        long? SpeechStartedTicks = null,
        long? ResponseStartedTicks = null,
        int? EchoSuppression = null,
        double? NoiseFloor = null,
        double? Gate = null,
        double? PlayedLevel = null,
        double? SpeechFraction = null,
        int? Words = null,
        int? MatchedWords = null,
        long? ResponseSequence = null,
        long? PlaybackSequence = null,
        long? CheckId = null,
        long? CurrentResponseSequence = null,
        Guid? CaptureId = null,
        Guid? CaseId = null,
        Guid? TurnId = null,
        CropTraceResult? CropResult = null,
        string? Tool = null,
        string? ToolStatus = null,
        string? OfferedTools = null,
        Guid? AnalysisId = null,
        int? Round = null,
        string? Tools = null,
        string? Document = null,
        int? Page = null,
        string? ViewId = null,
        int? ImageBytes = null,
        string? PermissionSource = null,
        string? PermissionMode = null,
        string? Screen = null,
        string? ErrorCode = null,
        string? Model = null,
        int? Deliveries = null)
    {
    }
}
