using System.Windows;
using Jalmera.Platform;

namespace Jalmera.Services;

/// <summary>Readings the technical panel's agent takes from rendered pages.</summary>
public static class AgentTools
{
    /// <summary>
    /// The printed words of a page image by Windows OCR; the word boxes are multiplied by scale,
    /// so a render of another width comes back in the caller's units (1 keeps image pixels).
    /// </summary>
    public static async Task<List<OcrWord>> ReadPageAsync(byte[] png, double scale = 1) =>
        (await WindowsOcr.RecognizeAsync(png, CancellationToken.None))
            .Select(w => w with { Box = new Rect(w.Box.X * scale, w.Box.Y * scale, w.Box.Width * scale, w.Box.Height * scale) })
            .ToList();
}
