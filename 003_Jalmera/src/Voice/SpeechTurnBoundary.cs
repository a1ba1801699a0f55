/*
 * Tracks a speaking turn from successive audio blocks, counting in samples at 16 per millisecond.
 * Each Push compares the block level with a gate raised by the noise floor and by the playback
 * level. Before speech is confirmed, it builds up a voiced candidate. After that, it counts total
 * length and trailing quiet until an end condition returns true. The class has no reset method, so
 * each instance covers a single turn.
 */
namespace Jalmera.Voice;

/// <summary>
/// Decides from audio levels (16 samples per millisecond) when the speaker
/// has started and when the turn is over.
/// </summary>
public sealed class SpeechTurnBoundary
{
    public const double DefaultNoiseMargin = 6;
    public const double EchoMargin = 0.15;
    public const int PlaybackConfirmMilliseconds = 200;

    private int _silenceMilliseconds;
    private bool _manualFinish;
    private double _noiseMargin;
    private int _total;
    private int _candidate;
    private int _gap;
    private int _quiet;
    private int _waiting;

    /// <summary>
    /// silenceMilliseconds is clamped to 1000–5000 ms when used. With manualFinish set, silence
    /// never ends the turn; only the 45-second cap and the 30-second wait do.
    /// </summary>
    public SpeechTurnBoundary(int silenceMilliseconds = 2500, bool manualFinish = false, double noiseMargin = DefaultNoiseMargin)
    {
        _silenceMilliseconds = silenceMilliseconds;
        _manualFinish = manualFinish;
        _noiseMargin = noiseMargin;
    }

    public bool Started { get; private set; }

    public bool HasSpeech { get; private set; }

    public int CandidateMilliseconds => _candidate / 16;

    public double Gate { get; private set; }

    /// <summary>
    /// Feeds one audio block; returns true when the turn should end.
    /// </summary>
    public bool Push(double rms, int samples, bool? classifiedSpeech = null, double noiseFloor = 0, double playedLevel = 0)
    {
        if (samples <= 0 || !double.IsFinite(rms) || rms < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(samples));
        }

        if (double.IsNaN(noiseFloor) || noiseFloor < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(noiseFloor));
        }

        if (!double.IsFinite(playedLevel) || playedLevel < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(playedLevel));
        }

        // Gate example: noiseFloor 0.004 with margin 6 gives 0.024, and playedLevel 0.2 gives
        // 0.03, so 0.03 applies. An infinite noise floor makes every block unvoiced. A classifier
        // lowers the fixed floor from 0.012 to 0.0015, but its speech verdict must still clear the
        // gate.
        Gate = double.IsPositiveInfinity(noiseFloor)
            ? double.PositiveInfinity
            : Math.Max(Math.Max(classifiedSpeech is null ? 0.012 : 0.0015, noiseFloor * _noiseMargin), playedLevel * EchoMargin);
        bool voiced = classifiedSpeech is { } speech ? speech && rms > Gate : rms > Gate;

        if (!HasSpeech)
        {
            _waiting += samples;
            if (voiced)
            {
                _candidate += samples;
                _gap = 0;
            }
            else
            {
                _gap += samples;
                // 80 ms (1280 samples) of non-voice discards the candidate, so short bursts
                // separated by pauses do not add up.
                if (_gap >= 1280)
                {
                    _candidate = 0;
                }
            }

            Started = _candidate > 0;
            // Speech is confirmed after 120 ms of candidate, or 200 ms while playback is audible.
            // Until then, the turn ends only after 30 s (480000 samples) of waiting.
            if (_candidate < (playedLevel > 0 ? PlaybackConfirmMilliseconds : 120) * 16)
            {
                return _waiting >= 480000;
            }

            HasSpeech = true;
            // The total starts from the confirmed candidate, and the confirming block falls
            // through to the quiet counting below.
            _total = _candidate;
        }
        else
        {
            _total += samples;
        }

        if (voiced)
        {
            _quiet = 0;
        }
        else
        {
            _quiet += samples;
        }

        // The turn ends at 45 s (720000 samples) of speech. Unless manual, it also ends after the
        // clamped silence: the default 2500 ms is 40000 samples.
        return _total >= 720000 || (!_manualFinish && _quiet >= Math.Clamp(_silenceMilliseconds, 1000, 5000) * 16);
    }
}
