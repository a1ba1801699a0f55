/*
 * Holds one capture measurement passed to RecordTurnAsync's diagnostic callback; only RMS, the two
 * millisecond counts and speech classification are required.
 */
namespace Jalmera.Voice;

public sealed record CaptureSignal(
	double Rms,
	int CandidateMilliseconds,
	long CaptureMilliseconds,
	bool ClassifiedSpeech,
	VoiceTraceEvent Event = VoiceTraceEvent.SpeechDetected,
	int? InputEndpoint = null,
	int? OutputEndpoint = null,
	long? SpeechStartedTicks = null,
	int? EchoSuppression = null,
	double? NoiseFloor = null,
	double? Gate = null,
	double? PlayedLevel = null);
