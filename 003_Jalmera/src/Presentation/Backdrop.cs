/*
 * Builds two shared background brushes that tile a 480 by 320 drawing over a dark base colour.
 * Brush layers a faint noise bitmap and amber and grey line art over the base; Plain keeps only
 * the base and the noise. Create stacks the layers in a DrawingGroup, and the helpers return
 * frozen pens, brushes, geometries and bitmaps. Each property is built once by its static
 * initializer and frozen, so it can be reused without further changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jalmera.Presentation;

public static class Backdrop
{
    /// <summary>
    /// Static initializers run in text order, so this must stay above Brush and Plain, or Create
    /// would read the default transparent colour.
    /// </summary>
    public static readonly Color Base =
        Color.FromRgb(23, 26, 29);

    public static Brush Brush { get; } = Create(true);
    public static Brush Plain { get; } = Create(false);

    /// <summary>
    /// Grain hard-codes the same size; at 96 DPI one pixel maps to one unit, so changing only one
    /// would stretch the noise.
    /// </summary>
    private const double TileWidth = 480;
    private const double TileHeight = 320;

    private static Brush Create(bool lines)
    {
        var bounds = new Rect(0, 0, TileWidth, TileHeight);
        var group = new DrawingGroup();

        // Layers paint in insertion order: solid base first, then grain, then the strokes, with
        // the filled dots on top.
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Base),
            null,
            new RectangleGeometry(bounds)));

        group.Children.Add(new ImageDrawing(Grain(), bounds));

        if (lines)
        {
            group.Children.Add(new GeometryDrawing(
                null,
                Pen(Color.FromArgb(52, 216, 222, 227), 0.75),
                Engine()));

            group.Children.Add(new GeometryDrawing(
                null,
                Pen(Color.FromArgb(48, 227, 164, 71), 0.75),
                Wiring()));

            group.Children.Add(new GeometryDrawing(
                Frozen(Color.FromArgb(64, 227, 164, 71)),
                null,
                Nodes()));
        }

        group.Freeze();

        // With absolute units and no stretch, each tile stays 480 by 320 units from the top-left
        // corner, whatever the painted area's size.
        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = bounds,
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };

        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Round caps and joins soften the ends and corners of the thin 0.75 unit strokes.
    /// </summary>
    private static Pen Pen(
        Color color,
        double width)
    {
        var pen = new Pen(Frozen(color), width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        pen.Freeze();
        return pen;
    }

    private static SolidColorBrush Frozen(
        Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static BitmapSource Grain()
    {
        const int width = 480;
        const int height = 320;

        var pixels = new byte[width * height * 4];
        // The fixed seed gives the same grain on every run.
        var random = new Random(4919);

        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Each pixel is either black or white with alpha 0 to 9, so the grain covers at most
            // about 3.5 percent.
            byte tone = random.Next(2) == 0 ? (byte)0 : (byte)255;
            byte alpha = (byte)random.Next(10);

            // Pbgra32 expects premultiplied channels, so white at alpha 9 stores 255*9/255 = 9,
            // and black stores 0.
            pixels[i] =
            pixels[i + 1] =
            pixels[i + 2] =
                (byte)(tone * alpha / 255);

            pixels[i + 3] = alpha;
        }

        // The stride is width*4 = 1920 bytes per row, matching four bytes per pixel.
        var source = BitmapSource.Create(width, height,
            96, 96, PixelFormats.Pbgra32, null,
            pixels, width * 4);

        source.Freeze();
        return source;
    }

    /// <summary>
    /// Stroked grey line art in the tile's left part, x 8 to 244. Each circle is two half arcs,
    /// because one arc that starts and ends at the same point draws nothing.
    /// </summary>
    private static Geometry Engine() => Frozen(Geometry.Parse(
        "M 24,44 L 228,44 L 228,150 L 24,150 Z " +
        "M 18,36 L 234,36 L 234,44 L 18,44 Z " +

        "M 37,96 A 19,19 0 1 1 75,96 A 19,19 0 1 1 37,96 Z " +
        "M 84,96 A 19,19 0 1 1 122,96 A 19,19 0 1 1 84,96 Z " +
        "M 131,96 A 19,19 0 1 1 169,96 A 19,19 0 1 1 131,96 Z " +
        "M 178,96 A 19,19 0 1 1 216,96 A 19,19 0 1 1 178,96 Z " +

        "M 92,212 A 34,34 0 1 1 160,212 A 34,34 0 1 1 92,212 Z " +
        "M 116,212 A 10,10 0 1 1 136,212 A 10,10 0 1 1 116,212 Z " +

        "M 56,115 L 108,190 " +
        "M 103,115 L 118,182 " +
        "M 150,115 L 134,182 " +
        "M 197,115 L 146,190 " +

        "M 24,150 L 40,262 L 212,262 L 228,150 " +
        "M 52,262 L 52,274 L 200,274 L 200,262 " +

        "M 60,36 L 60,14 " +
        "M 54,30 L 66,26 L 54,22 L 66,18 L 54,14 " +

        "M 192,36 L 192,14 " +
        "M 186,30 L 198,26 L 186,22 L 198,18 L 186,14 " +

        "M 8,296 L 244,296 " +
        "M 8,292 L 8,300 " +
        "M 244,292 L 244,300"));

    /// <summary>
    /// Amber wiring fills the right part, x 262 to 470, so it does not overlap Engine.
    /// </summary>
    private static Geometry Wiring() => Frozen(Geometry.Parse(

        "M 262,40 L 330,40 L 338,32 L 346,48 L 354,32 L 362,48 L 370,40 L 462,40 " +

        "M 300,40 L 300,96 L 392,96 " +
        "M 400,82 L 400,110 " +
        "M 408,82 L 408,110 " +
        "M 408,96 L 462,96 " +

        "M 262,150 L 330,150 L 330,128 " +
        "M 318,128 L 342,128 " +
        "M 322,122 L 338,122 " +
        "M 327,116 L 333,116 " +

        "M 262,190 L 300,190 " +
        "M 300,184 L 336,184 L 336,196 L 300,196 Z " +
        "M 336,190 L 372,190 L 372,230 " +

        "M 352,230 L 452,230 L 452,290 L 352,290 Z " +

        "M 366,248 L 382,248 L 382,262 L 366,262 Z " +
        "M 396,248 L 412,248 L 412,262 L 396,262 Z " +
        "M 426,248 L 442,248 L 442,262 L 426,262 Z " +

        "M 366,270 L 382,270 L 382,284 L 366,284 Z " +
        "M 396,270 L 412,270 L 412,284 L 396,284 Z " +
        "M 426,270 L 442,270 L 442,284 L 426,284 Z " +

        "M 262,310 L 470,310 " +
        "M 462,96 L 462,310"));

    /// <summary>
    /// Dots of radius 3 centred on points along the wiring, such as (300,40), where a branch leaves
    /// the top line.
    /// </summary>
    private static Geometry Nodes() => Frozen(Geometry.Parse(
        "M 297,40 A 3,3 0 1 1 303,40 A 3,3 0 1 1 297,40 Z " +
        "M 459,96 A 3,3 0 1 1 465,96 A 3,3 0 1 1 459,96 Z " +
        "M 327,150 A 3,3 0 1 1 333,150 A 3,3 0 1 1 327,150 Z " +
        "M 369,190 A 3,3 0 1 1 375,190 A 3,3 0 1 1 369,190 Z"));

    /// <summary>
    /// Freezing makes the geometry immutable before it is shared by the frozen group.
    /// </summary>
    private static Geometry Frozen(Geometry g)
    {
        g.Freeze();
        return g;
    }
}
