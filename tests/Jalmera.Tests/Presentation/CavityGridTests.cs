using Jalmera.Presentation;
using Xunit;

namespace Jalmera.Tests.Presentation;

/// <summary>The connector-cavity locator's grid, on a drawn face view: dark outlines around bright holes.</summary>
public sealed class CavityGridTests
{
    private const int Pitch = 24, Width = 130, Height = 110;

    /// A white page with 3 rows of 4 cavities (a dark ring of 18 px around a 10 px hole), and one
    /// stray cavity far from every row and column.
    private static byte[] FaceView()
    {
        var gray = new byte[Width * Height];
        Array.Fill(gray, (byte)255);
        void Cavity(int cx, int cy)
        {
            for (int y = cy - 9; y < cy + 9; y++)
                for (int x = cx - 9; x < cx + 9; x++)
                    gray[y * Width + x] = Math.Abs(x - cx + 0.5) < 5 && Math.Abs(y - cy + 0.5) < 5 ? (byte)240 : (byte)30;
        }
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 4; column++)
                Cavity(15 + column * Pitch, 15 + row * Pitch);
        Cavity(115, 95);
        return gray;
    }

    [Fact]
    public void DetectsTheGridAndDeducesTheNumberingFromTwoPrintedReferences()
    {
        var layout = CavityGrid.Detect(FaceView(), Width, Height);
        Assert.Null(layout.Problem);
        Assert.Equal((12, 3, 4, 1), (layout.Cavities.Count, layout.Rows.Length, layout.Columns.Length, layout.Removed));
        Assert.Equal(Pitch, layout.Pitch, 1);
        int At(int row, int column) => layout.Cavities.FindIndex(c => c.Row == row && c.Column == column);

        // "1" printed at the top left and "6" one step down and right: numbered by rows, left to right.
        var patterns = CavityGrid.Consistent(layout,
            [new(CavityGrid.Index("1", "")!.Value, At(0, 0)), new(CavityGrid.Index("6", "")!.Value, At(1, 1))]);
        Assert.NotEmpty(patterns);
        Assert.All(patterns, p => Assert.Equal(At(2, 3), CavityGrid.Locate(layout, p, 12)));
        Assert.All(patterns, p => Assert.Null(CavityGrid.Locate(layout, p, 13)));
        Assert.Contains("by rows, left to right", patterns[0].Describe());
        Assert.True(CavityGrid.Edge(layout, At(0, 2)));
        Assert.False(CavityGrid.Edge(layout, At(1, 1)));

        // Letter names, with and without the letters tools leave out.
        Assert.Equal(3, CavityGrid.Index("C", CavityGrid.Alphabets[1]));
        Assert.Equal(27, CavityGrid.Index("AA", CavityGrid.Alphabets[1]));
        Assert.Null(CavityGrid.Index("I", CavityGrid.Alphabets[2]));
        Assert.Equal(9, CavityGrid.Index("J", CavityGrid.Alphabets[2]));
        Assert.Equal([(0, 2), (3, 4)], CavityGrid.Blocks([0, 10, 20, 50, 60], 10));

        // Three holes make no grid.
        var sparse = new byte[Width * Height];
        Array.Copy(FaceView(), sparse, Width * 40);
        Array.Fill(sparse, (byte)255, Width * 40, Width * (Height - 40));
        for (int x = 72; x < Width; x++)
            for (int y = 0; y < 40; y++) sparse[y * Width + x] = 255;
        Assert.Equal("fewer than 4 cavity outlines were found in the region", CavityGrid.Detect(sparse, Width, Height).Problem);
    }
}
