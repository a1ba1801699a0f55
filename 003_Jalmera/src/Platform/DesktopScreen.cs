namespace Jalmera.Platform;

/// <summary>
/// One monitor: its device name, its whole area and its work area (without the taskbar), in device
/// pixels, and whether it is the primary one.
/// </summary>
public sealed record DesktopScreen(string Device, PixelBounds Bounds, PixelBounds Work, bool Primary)
{
    // Lists that show screens without a template show this.
    public override string ToString() => $"{Device} · {Bounds.Width} × {Bounds.Height}";
}
