namespace Jalmera.Voice;

/// <summary>
/// Background level as the 20th percentile of the last 300 RMS readings. Available after 50
/// readings; once the window is full it is recomputed every tenth reading.
/// </summary>
public sealed class NoiseFloor
{
    private readonly double[] _window = new double[300];
    private readonly double[] _sorted = new double[300];
    private int _count;
    private int _next;
    private int _sinceUpdate;

    /// <summary>
    /// Infinity means not yet available; it also forces recomputation on every reading until
    /// finite.
    /// </summary>
    public double Level { get; private set; } = double.PositiveInfinity;

    public void Add(double rms)
    {
        // NaN, infinities and negatives are dropped without counting toward the window.
        if (!double.IsFinite(rms) || rms < 0) return;
        _window[_next] = rms;
        _next = (_next + 1) % _window.Length;
        if (_count < _window.Length) _count++;
        if (_count < 50) return;
        // Before the window fills, every reading from the 50th on recomputes; afterwards only
        // every tenth.
        if (++_sinceUpdate < 10 && _count == _window.Length && double.IsFinite(Level)) return;
        _sinceUpdate = 0;
        Array.Copy(_window, _sorted, _count);
        Array.Sort(_sorted, 0, _count);
        // Index count/5 is the 20th percentile: with 300 readings, the 61st smallest (index 60).
        Level = _sorted[_count / 5];
    }
}

/// <summary>
/// The outcome of a vision pass over the panel: its status, the JSON it produced and, optionally,
/// the image with its media type.
/// </summary>
public sealed record PanelVisionResult(string Status, string Json, byte[]? Image = null, string MediaType = "image/png")
{
    public byte[] Bytes => Image ?? [];
    /// <summary>The status and document anchors, as said after the name of what is shown.</summary>
    public string Caption => " (" + Status + "): " + Json;
    public string What => "view";
    /// <summary>True when the result carries an image to attach.</summary>
    public Task<bool> GetImageAsync(CancellationToken token) => Task.FromResult(Image is { Length: > 0 });
}
