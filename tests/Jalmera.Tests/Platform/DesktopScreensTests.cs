using Jalmera.Platform;
using Xunit;

namespace Jalmera.Tests.Platform;

/// <summary>Where the workspace panel opens beside the bar, on a 1920 × 1040 work area.</summary>
public class DesktopScreensTests
{
    /// <summary>
    /// Over a horizontal bar, under it at the top edge; right of a vertical bar, left of it at the
    /// right edge; always inside the work area.
    /// </summary>
    [Theory]
    [InlineData(600, 980, 700, 60, false, 600, 400)]
    [InlineData(600, 0, 700, 60, false, 600, 60)]
    [InlineData(0, 200, 100, 500, true, 100, 200)]
    [InlineData(1820, 600, 100, 500, true, 1160, 460)]
    public void PanelGoesBesideTheBarInsideTheWorkArea(int x, int y, int width, int height, bool vertical, int panelX, int panelY)
    {
        var panel = DesktopScreens.PlacePanel(new PixelBounds(0, 0, 1920, 1040),
            new PixelBounds(x, y, width, height), vertical, 660, 580);

        Assert.Equal(new PixelBounds(panelX, panelY, 660, 580), panel);
    }
}
