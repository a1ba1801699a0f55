/*
 * Runs OCR over a rendered page bitmap and returns the recognised words with boxes in source
 * coordinates, caching each result in _pageWords. The render is cut into overlapping tiles. Each
 * tile is encoded as PNG and passed to WindowsOcr.RecognizeAsync. Tile-local boxes are shifted by
 * the tile origin and divided by the render-to-source scale, and a word seen twice in an overlap
 * is kept once.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

using Jalmera.Platform;

namespace Jalmera.Presentation
{
    public sealed partial class TechnicalPanel : Window, IVisibleToJalmera
    {
        private async Task<List<OcrWord>> OcrPageAsync(ViewSource source, BitmapSource render)
        {
            // The key combines the document id (or photo id), page, source width and render width,
            // so a render at another width gets its own OCR pass.
            var key = $"{source.Document?.Id.ToString() ?? ("photo:" + source.Photo.Id)}:{source.Page}:{source.Width}:{render.PixelWidth}";
            if (_pageWords.TryGetValue(key, out var words))
                return words;

            // La page est lue en fenêtres qui se recouvrent légèrement, et un
            // mot repris d'une fenêtre à l'autre ne sort qu'une fois.
            var scale   = (double)render.PixelWidth / source.Width;
            var out_    = new List<OcrWord>();
            var window  = 3000;
            var offY    = 0;
            // Tiles start every 2800 px, so neighbouring 3000 px tiles share a 200 px band. For
            // example, a 6000 px high render gives tops 0, 2800 and 5600, and the last tile is
            // only 400 px tall.
            for (var top = 0; top < render.PixelHeight; top += window - 200)
                for (var left = 0; left < render.PixelWidth; left += window - 200)
                {
                    var crop   = new CroppedBitmap(render,
                        new Int32Rect(left, top, Math.Min(window, render.PixelWidth - left),
                                      Math.Min(window, render.PixelHeight - top)));
                    crop.Freeze();
                    var enc    = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(crop));
                    using var ms = new MemoryStream();
                    enc.Save(ms);
                    foreach (var w in await WindowsOcr.RecognizeAsync(ms.ToArray()))
                    {
                        // Example: a 6000 px wide render of a 3000-unit source gives a scale of 2,
                        // so a word at x=100 in the tile at left 2800 lands at (2800+100)/2 =
                        // 1450.
                        var box = new Rect((left + w.Box.X) / scale, (top + w.Box.Y) / scale,
                                           w.Box.Width / scale, w.Box.Height / scale);
                        // A word is a duplicate when its text matches and its top-left corner lies
                        // within 3 source units of one already kept.
                        if (!out_.Any(o => o.Text == w.Text &&
                            (new Point(o.Box.X, o.Box.Y) - new Point(box.X, box.Y)).Length < 3))
                            out_.Add(w with { Box = box, Line = w.Line + offY });
                    }
                    // Adding 100000 per tile keeps equal tile-local line numbers from different
                    // tiles apart.
                    offY += 100000; // lignes distinctes d'une fenêtre à l'autre
                }
            return _pageWords[key] = out_;
        }

        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
