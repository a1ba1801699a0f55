using Jalmera.Platform;

namespace Jalmera.Presentation;

/// <summary>
/// The printed words of a document page, read once: every later reading of the same page, from
/// any view of it, is given the same words. A reading that fails is not kept. Only the latest
/// pages stay, so a long session does not keep every page it ever read.
/// </summary>
public static class OcrCache
{
    private const int Pages = 48;
    private static readonly Dictionary<(Guid, int), Task<List<OcrWord>>> Read = [];
    private static readonly LinkedList<(Guid, int)> Order = new();

    public static Task<List<OcrWord>> GetOrReadAsync(Guid document, int page, Func<Task<List<OcrWord>>> read)
    {
        var key = (document, page);
        lock (Read)
        {
            // A reading under way is shared, so two callers on one page cost one OCR.
            if (Read.TryGetValue(key, out var known) && !known.IsFaulted && !known.IsCanceled) return known;
            var reading = read();
            Read[key] = reading;
            Order.Remove(key);
            Order.AddLast(key);
            while (Order.Count > Pages)
            {
                Read.Remove(Order.First!.Value);
                Order.RemoveFirst();
            }
            return reading;
        }
    }
}
