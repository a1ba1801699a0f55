using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using static Jalmera.Platform.WindowsOcr;

namespace Jalmera.Platform;

/// <summary>
/// The pages of a PDF rendered to bitmaps as Windows renders them (Windows.Data.Pdf), through the
/// same raw WinRT calls as WindowsOcr. Pages are numbered from 1. A PDF or a page Windows cannot
/// read gives InvalidDataException; a call after Dispose gives ObjectDisposedException.
/// </summary>
public sealed unsafe class PdfRenderer : IDisposable
{
    private static readonly Guid IidDocumentStatics = new Guid("433A0B5F-C007-4788-90F2-08143D922599");
    private static readonly Guid IidRenderOptions = new Guid("3C98056F-B7CF-4C29-9A04-52D90267F425");

    private readonly object _gate = new();
    // IPdfDocument; zero once disposed.
    private nint _document;

    private PdfRenderer(nint document, int pageCount)
    {
        _document = document;
        PageCount = pageCount;
    }

    public int PageCount { get; }

    public static Task<PdfRenderer> OpenAsync(byte[]? pdf, CancellationToken token = default) => Run(() =>
    {
        if (pdf is not { Length: > 0 }) throw new InvalidDataException("pdf-empty");
        var stream = RandomAccess(pdf, out var memory);
        var statics = Factory("Windows.Data.Pdf.PdfDocument", IidDocumentStatics);
        nint operation;
        // IPdfDocumentStatics.LoadFromStreamAsync(stream); the document keeps its own hold on the stream.
        try { Check(((delegate* unmanaged<nint, nint, nint*, int>)Slot(statics, 8))(statics, stream, &operation)); }
        finally { Release(statics); Release(stream); Release(memory); }
        var document = Await(operation, token);
        uint count;
        try { Check(((delegate* unmanaged<nint, uint*, int>)Slot(document, 7))(document, &count)); } // IPdfDocument.PageCount
        catch { Release(document); throw; }
        return new PdfRenderer(document, (int)count);
    }, token);

    /// <summary>A page's size in device-independent units (1/96 inch).</summary>
    public Task<(double W, double H)> PageSizeAsync(int page) => Run(() => WithPage(page, pdfPage =>
    {
        var size = stackalloc float[2];
        Check(((delegate* unmanaged<nint, float*, int>)Slot(pdfPage, 10))(pdfPage, size)); // IPdfPage.Size
        return ((double)size[0], (double)size[1]);
    }), default);

    /// <summary>A page drawn pixelWidth pixels wide, its height in the page's proportion; frozen for any thread.</summary>
    public Task<BitmapSource> RenderAsync(int page, int pixelWidth, CancellationToken token = default) => Run(() => WithPage(page, pdfPage =>
    {
        var options = Activate("Windows.Data.Pdf.PdfPageRenderOptions", IidRenderOptions);
        var output = RandomAccess(null, out var memory);
        nint operation;
        try
        {
            Check(((delegate* unmanaged<nint, uint, int>)Slot(options, 9))(options, (uint)pixelWidth)); // DestinationWidth
            // IPdfPage.RenderToStreamAsync(stream, options), which writes a PNG.
            Check(((delegate* unmanaged<nint, nint, nint, nint*, int>)Slot(pdfPage, 7))(pdfPage, output, options, &operation));
            Await(operation, token, result: false);
            var bitmap = BitmapFrame.Create(new MemoryStream(ReadAll(memory)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            bitmap.Freeze();
            return (BitmapSource)bitmap;
        }
        finally
        {
            Close(output);
            Release(output); Release(memory); Release(options);
        }
    }), token);

    public void Dispose()
    {
        nint document;
        lock (_gate)
        {
            document = _document;
            _document = 0;
        }
        Release(document);
    }

    /// <summary>
    /// Runs work on one page (IPdfDocument.GetPage, from 0). The document is held for the call, so
    /// a Dispose meanwhile ends the renderer without cutting a page short.
    /// </summary>
    private T WithPage<T>(int page, Func<nint, T> work)
    {
        nint document, pdfPage = 0;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_document == 0, this);
            document = _document;
            Marshal.AddRef(document);
        }
        try
        {
            Check(((delegate* unmanaged<nint, uint, nint*, int>)Slot(document, 6))(document, (uint)(page - 1), &pdfPage));
            return work(pdfPage);
        }
        finally
        {
            Close(pdfPage);
            Release(pdfPage);
            Release(document);
        }
    }

    /// <summary>All bytes of an IStream: Seek (slot 5) to the end for the length, back to the start, Read (slot 3).</summary>
    private static byte[] ReadAll(nint stream)
    {
        long size;
        Check(((delegate* unmanaged<nint, long, int, long*, int>)Slot(stream, 5))(stream, 0, 2, &size));
        Check(((delegate* unmanaged<nint, long, int, long*, int>)Slot(stream, 5))(stream, 0, 0, null));
        var bytes = new byte[size];
        uint read;
        fixed (byte* buffer = bytes)
            Check(((delegate* unmanaged<nint, byte*, uint, uint*, int>)Slot(stream, 3))(stream, buffer, (uint)size, &read));
        return bytes;
    }

    // Windows reports a PDF it cannot read (a password-protected one as access denied), or a page it
    // cannot draw, as a failed HRESULT.
    private static Task<T> Run<T>(Func<T> work, CancellationToken token) => Task.Run(() =>
    {
        try { return work(); }
        catch (Exception error) when (error is COMException or ArgumentException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(error.Message, error);
        }
    }, token);
}
