namespace Jalmera.Platform;

/// <summary>A rectangle in device pixels, as Windows places monitors and windows.</summary>
public readonly record struct PixelBounds(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// The same size moved into area as far as it goes; larger than the area, it keeps the area's
    /// top-left corner.
    /// </summary>
    internal PixelBounds Within(PixelBounds area) => this with
    {
        X = Math.Clamp(X, area.X, Math.Max(area.X, area.X + area.Width - Width)),
        Y = Math.Clamp(Y, area.Y, Math.Max(area.Y, area.Y + area.Height - Height)),
    };
}
