using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalmera.Voice;

/// <summary>
/// Values are written into traces, so appending new members keeps older traces readable while
/// reordering would not.
/// </summary>
public enum VoiceTraceEvent
{
    RecorderStarted,
    SessionStarted,
    SessionStopped,
    StateChanged,
    CaptureStarted,
    CaptureActive,
    AudioReceived,
    InterruptionConfirmed,
    InterruptionRejected,
    InterruptEntered,
    ResetRequested,
    ResetResult,
    AudioQueueReleased,
    SpeechDetected,
    CaptureCompleted,
    CaptureCancelled,
    QuestionQueued,
    QuestionDiscarded,
    RequestStarted,
    RequestResult,
    ProcessingStage,
    NoSpeech,
    PlaybackStarted,
    PlaybackQueue,
    PlaybackCompleted,
    PlaybackReleased,
    LatePlaybackDiscarded,
    LateResponseDiscarded,
    ResponseCompleted,
    ResponseCancelled,
    CancellationRequested,
    CancellationAcknowledged,
    PauseRequested,
    ResumeRequested,
    MicrophoneMuted,
    MicrophoneUnmuted,
    VoiceOffRequested,
    Failure,
    QuestionCarried,
    QuestionMerged,
    RealtimeConnected,
    RealtimeClosed,
    ServerSpeechStarted,
    ServerSpeechStopped,
    InputCommitted,
    PlaybackPaused,
    PlaybackResumed,
    EchoCheck,
    EchoRejected,
    ResponseRequested,
    ResponseDone,
    ItemTruncated,
    ItemDeleted,
    ServerError,
    TranscriptReceived,
    ResponseCreated,
    StaleActionDiscarded,
    CropRequested,
    CropResult,
    CropDiscarded,
    CropContinuationDiscarded,
    CropContinuationRequested,
    LibrarySearchRequested,
    LibrarySearchResult,
    LocalBargeIn,
    TurnForced,
    PanelViewSent,
    AnalysisStarted,
    AnalysisRound,
    AnalysisTool,
    AnalysisAddendum,
    AnalysisDetached,
    AnalysisDuplicate,
    AnalysisEnded,
    AnalysisModelSwitched,
    AnalysisDelivered,
    AnalysisDiscarded,
    AnalysisSpoken,
    AnalysisRequeued,
    PromptRemoved,
    ScreenPermissionAnswered,
    ScreenPermissionKept,
    ScreenPermissionGranted,
    ScreenPermissionDeclined,
    TranscriptImplausible,
    RealtimeRenewed,
    AnalysisProgress
}

/// <summary>
/// Reason attached to a trace event, such as why a capture or response was stopped or discarded.
/// </summary>
public enum VoiceTraceReason
{
    SpeechStart,
    NewQuestion,
    ManualStop,
    Pause,
    Other,
    ObsoleteCapture,
    BeforeResponse,
    Echo,
    Voice,
    Completed,
    Cancelled,
    Incomplete,
    Failed,
    AfterPlayback,
    Tool,
    Greeting,
    Replaced,
    VoiceRequest,
    StopPhrase,
    SessionEnded,
    Filtered
}

/// <summary>
/// Which phase of a turn a ProcessingStage event refers to.
/// </summary>
public enum VoiceTraceStage
{
    Transcription,
    Response,
    Speech,
    Other
}

/// <summary>
/// Outcome of a request to crop part of a captured image, recorded with CropResult.
/// </summary>
public enum CropTraceResult
{
    Ok,
    InvalidRegion,
    CaptureNotCurrent,
    NotAuthorized,
    RegionTooLarge,
    OriginalChanged,
    OriginalTooLarge,
    OriginalUnavailable,
    ResourceUnavailable,
    Cancelled,
    Other
}
