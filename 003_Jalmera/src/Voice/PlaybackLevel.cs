using System.Diagnostics;

namespace Jalmera.Voice;

/// <summary>How loud what a client is playing is.</summary>
/// <remarks>The mouth continues Jalmera's voice on the speakers, and when somebody speaks at them the
/// animation has to react like a listener: to their own voice, not to Jalmera's. The server hears the
/// room through the same microphone that hears the speakers, so the difference has to be made
/// between what is being played now (reported by the clients, timestamped here) and what is new
/// (the transcription confirming speech a fifth of a second later).</remarks>
public sealed class PlaybackLevel
{
    /// <summary>The loudest recent report, or 0 when nothing has played recently.</summary>
    public double Recent(long nowTicks, int windowMilliseconds)
    {
        // Window start in Stopwatch ticks. The multiplication happens in long, since Frequency is
        // long. At a 10 MHz frequency, a 200 ms window is 2,000,000 ticks.
        long since = nowTicks - windowMilliseconds * Stopwatch.Frequency / 1000;
        double loudest = 0;
        lock (_gate)
        {
            // The buffer is scanned whole, because overwritten and never-written slots are both
            // filtered by time. Empty slots have At = 0 and fall outside any recent window.
            foreach ((long at, double level) in _reports)
            {
                // A report timestamped after nowTicks is ignored, so a caller passing an older
                // "now" sees only reports made up to that moment.
                if (at >= since && at <= nowTicks && level > loudest)
                {
                    loudest = level;
                }
            }
        }
        return loudest;
    }

    public void Report(double level)
    {
        // NaN, infinities, zero and negative levels are dropped. Silence therefore never enters
        // the buffer, and Recent returns 0 when nothing louder has played.
        if (!double.IsFinite(level) || level <= 0)
        {
            return;
        }

        lock (_gate)
        {
            // Timestamped here on receipt, not by the client, so all reports share one clock with
            // nowTicks.
            _reports[_next] = (Stopwatch.GetTimestamp(), level);
            // Ring of 256 slots: the oldest report is overwritten. If reports arrive faster than
            // 256 per window, the loudest level in the window can be lost.
            _next = (_next + 1) % _reports.Length;
        }
    }

    /// <summary>Root mean square of a span of 16 bit samples, from 0 (silence) to 1 (full scale).</summary>
    public static double Rms(byte[] pcm, int offset, int bytes)
    {
        // End and start are rounded down to even byte positions so reads stay aligned to
        // little-endian 16-bit samples. With offset 0 and 5 bytes, end is 4 and two samples are
        // read. A trailing odd byte is ignored.
        int end = Math.Min(pcm.Length, offset + bytes) & ~1;
        double sum = 0;
        int count = 0;
        for (int i = Math.Max(0, offset) & ~1; i + 1 < end; i += 2)
        {
            // Dividing by 32768 maps -32768 to exactly -1. Full-scale positive reaches just under
            // 1.
            double s = BitConverter.ToInt16(pcm, i) / 32768.0;
            sum += s * s;
            count++;
        }

        // An empty or out-of-range span gives 0 instead of dividing by zero.
        return count == 0 ? 0 : Math.Sqrt(sum / count);
    }

    private readonly (long At, double Level)[] _reports = new (long, double)[256];
    private readonly object _gate = new();
    private int _next;
}
