namespace Jalmera.Voice;

/// <summary>Converts mono PCM 16 from 16 kHz to 24 kHz by linear interpolation with the step
/// fixed at 2/3. Stateful: it remembers the last sample of each buffer so buffers concatenate without
/// a seam.</summary>
public sealed class PcmResampler16To24
{
    /// <summary>Converts one buffer; call it with every buffer of a stream, in order.</summary>
    public byte[] Convert(byte[] pcm16k)
    {
        // An odd trailing byte is dropped.
        int input = pcm16k.Length / 2;
        if (input == 0)
        {
            return [];
        }

        // Capacity for 3 outputs per 2 inputs, plus slack for the phase carried over from the
        // previous buffer.
        List<short> output = new(input * 3 / 2 + 3);
        for (int i = 0; i < input; i++)
        {
            short current = BitConverter.ToInt16(pcm16k, i * 2);
            // The first sample of the stream is emitted as is and starts the phase at 2 thirds.
            // The state persists across calls, so a new stream needs a new instance.
            if (!_primed)
            {
                _last = current;
                _primed = true;
                output.Add(current);
                _phase = 2;
                continue;
            }

            // _phase is the output position in thirds of an input step past _last. Each output
            // advances it by 2, and each input consumes 3. For inputs 0, 300, 600 the outputs are
            // 0, 200 and 400: three outputs for every two inputs.
            while (_phase < 3)
            {
                // The interpolated value always lies between two shorts, so the cast cannot
                // overflow.
                output.Add((short)Math.Round(_last + (current - _last) * (_phase / 3.0)));
                _phase += 2;
            }

            _phase -= 3;
            _last = current;
        }

        byte[] bytes = new byte[output.Count * 2];
        for (int i = 0; i < output.Count; i++)
        {
            // Written little-endian to match how BitConverter.ToInt16 reads the input on
            // little-endian hosts.
            bytes[2 * i] = (byte)output[i];
            bytes[2 * i + 1] = (byte)(output[i] >> 8);
        }

        return bytes;
    }

    private short _last;
    private bool _primed;
    private int _phase;
}
