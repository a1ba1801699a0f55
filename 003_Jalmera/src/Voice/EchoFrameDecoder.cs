namespace Jalmera.Voice;

/// <summary>
/// Reassembles an incoming byte stream into complete PCM-16 frames of the configured size. The
/// flag carried in the low bits of bytes 0 and 2 is read only from a complete frame and cleared
/// from its samples.
/// </summary>
public sealed class EchoFrameDecoder
{
    private readonly byte[] _pending;
    private int _length;

    public EchoFrameDecoder(int samplesPerFrame)
    {
        // Any other frame size is rejected at construction, so the buffer length is fixed for the
        // decoder's life.
        if (samplesPerFrame is not (80 or 128 or 160 or 240 or 256 or 320))
            throw new ArgumentOutOfRangeException(nameof(samplesPerFrame));
        _pending = new byte[samplesPerFrame * sizeof(short)];
    }

    public IReadOnlyList<EchoAudioFrame> Decode(ReadOnlySpan<byte> input)
    {
        var frames = new List<EchoAudioFrame>();
        while (!input.IsEmpty)
        {
            // Input may split a frame anywhere; the remainder stays in _pending for the next call.
            int taken = Math.Min(input.Length, _pending.Length - _length);
            input[..taken].CopyTo(_pending.AsSpan(_length));
            _length += taken;
            input = input[taken..];
            if (_length != _pending.Length) continue;

            // A copy is emitted because _pending is reused for the next frame.
            var frame = (byte[])_pending.Clone();
            _length = 0;
            // Bit 0 of the two bytes; with little-endian samples, as on .NET's usual platforms,
            // these are the low bits of samples 0 and 1. Either set marks the frame.
            int tags = (frame[0] & 1) | ((frame[2] & 1) << 1);
            // Clearing the bits alters those samples by at most one step.
            frame[0] &= 0xFE;
            frame[2] &= 0xFE;
            frames.Add(new EchoAudioFrame(frame, tags != 0, 0));
        }
        return frames;
    }
}

/// <summary>One 16 kHz mono PCM-16 frame of the echo-cancelled capture; CapturedAtTicks is the
/// Stopwatch time it was captured, 0 when unknown.</summary>
public sealed record EchoAudioFrame(byte[] Pcm, bool IsSpeech, long CapturedAtTicks);
