using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace Jalmera.Platform;

public static partial class WindowsOcr
{
    // El motor de OCR atiende una lectura cada vez: las demás esperan su turno.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Activation factories are looked up by class name passed as an HSTRING, so callers must
    /// create the name first and delete it afterwards.
    /// </summary>
    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint classId, in Guid iid, out nint factory);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, uint length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static unsafe extern char* WindowsGetStringRawBuffer(nint hstring, out uint length);

    [DllImport("shlwapi.dll")]
    private static extern nint SHCreateMemStream(byte[] data, uint size);

    [DllImport("shcore.dll")]
    private static extern int CreateRandomAccessStreamOverStream(nint stream, int options, in Guid iid, out nint result);

    // IIDs de la integración que estos métodos nombran
    private static readonly Guid IidOcrStatics = new Guid("5BFFA85A-3384-3540-9940-699120D428A8");
    private static readonly Guid IidDecoderStatics = new Guid("438CCB26-BCEF-4E95-BAD6-23A822E58D01");
    /// <summary>
    /// IIDs are requested through Query and Factory, and a wrong GUID fails with a negative HRESULT
    /// that Check turns into an exception.
    /// </summary>
    private static readonly Guid IidFrameWithSoftwareBitmap = new Guid("FE287C9A-420C-4963-87AD-691436E08383");
    private static readonly Guid IidLanguageFactory = new Guid("9B0252AC-0C27-44F8-B792-9793FB66C63E");
    private static readonly Guid IidRandomAccessStream = new Guid("905A0FE1-BC53-11DF-8C49-001E4FC686DA");
    private static readonly Guid IidAsyncInfo = new Guid("00000036-0000-0000-C000-000000000046");
    private static readonly Guid IidClosable = new Guid("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");
    private static readonly Guid IidFrame = new Guid("72A49A1C-8081-438D-91BC-94ECFC8185C6");
    private static readonly Guid IidTransform = new Guid("AE755344-E268-4D35-ADCF-E995D31A8D34");
    private static readonly Guid IidActivationFactory = new Guid("00000035-0000-0000-C000-000000000046");

    // Tope de ambos lados del cuadro, en píxeles.
    public static int MaxDimension { get; private set; } = 2600;

    /// <summary>
    /// Calls are serialized by Gate, so a second caller waits; cancellation can end the wait before
    /// the engine is touched.
    /// </summary>
    public static async Task<IReadOnlyList<OcrWord>> RecognizeAsync(byte[] image, CancellationToken token = default)
    {
        await Gate.WaitAsync(token);
        try
        {
            // The recognition itself runs on the thread pool so the caller's thread, often the WPF
            // dispatcher, is not blocked by native calls.
            return await Task.Run(() => Recognize(image, token), token);
        }
        finally
        {
            // Release sits in finally so a thrown or cancelled recognition never leaves the gate
            // held for later readers.
            Gate.Release();
        }
    }

    /// <summary>
    /// A null HSTRING stands for an empty string, so zero maps to "" instead of reading a buffer.
    /// </summary>
    private static unsafe string Read(nint hstring)
    {
        if (hstring == 0)
        {
            return "";
        }

        char* buffer = WindowsGetStringRawBuffer(hstring, out var length);
        // The raw buffer belongs to the HSTRING and is copied here, so the result stays valid
        // after the handle is deleted.
        return new string(buffer, 0, (int)length);
    }

    internal static nint Factory(string runtimeClass, Guid iid)
    {
        var name = Str(runtimeClass);
        try
        {
            Check(RoGetActivationFactory(name, in iid, out var factory));
            return factory;
        }
        finally
        {
            // The class-name string is deleted even when activation throws, so no HSTRING outlives
            // this call.
            WindowsDeleteString(name);
        }
    }

    internal static nint Query(nint unknown, Guid iid)
    {
        Check(Marshal.QueryInterface(unknown, in iid, out var result));
        return result;
    }
    /// <summary>
    /// Reads entry number slot from the object's vtable; the index must match the interface layout
    /// or the call jumps to the wrong method.
    /// </summary>
    internal static unsafe void* Slot(nint com, int slot) => (void*)((*(nint**)com)[slot]);

    internal static void Release(nint com)
    {
        if (com != 0)
        {
            Marshal.Release(com);
        }
    }

    /// <summary>
    /// Only negative HRESULTs are failures; zero and positive success codes such as S_FALSE pass
    /// through.
    /// </summary>
    internal static void Check(int hr)
    {
        if (hr < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
        }
    }

    private static nint Str(string value)
    {
        // The length is passed in UTF-16 units, which is what string.Length counts.
        Check(WindowsCreateString(value, (uint)value.Length, out var hstring));
        return hstring;
    }

    // The engine is made once, in the first language that has Windows OCR installed.
    private static nint _engine;

    /// <summary>
    /// Reads the words of one encoded image (PNG, JPEG, BMP…), line by line. An image with a side
    /// beyond MaxDimension is shrunk for the engine and its boxes are scaled back, so boxes are
    /// always in the pixels of the image given.
    /// </summary>
    private static unsafe IReadOnlyList<OcrWord> Recognize(byte[] image, CancellationToken token)
    {
        var engine = Engine();
        var stream = RandomAccess(image, out var memory);
        Release(memory);
        nint decoder = 0, frame = 0, transform = 0, frameWithBitmap = 0, bitmap = 0, result = 0, lines = 0, operation;
        var box = stackalloc float[4];
        try
        {
            var decoders = Factory("Windows.Graphics.Imaging.BitmapDecoder", IidDecoderStatics);
            // IBitmapDecoderStatics.CreateAsync(stream)
            try { Check(((delegate* unmanaged<nint, nint, nint*, int>)Slot(decoders, 14))(decoders, stream, &operation)); }
            finally { Release(decoders); }
            decoder = Await(operation, token);
            // IBitmapFrame.PixelWidth and PixelHeight give the shrink, if any.
            frame = Query(decoder, IidFrame);
            uint width, height;
            Check(((delegate* unmanaged<nint, uint*, int>)Slot(frame, 12))(frame, &width));
            Check(((delegate* unmanaged<nint, uint*, int>)Slot(frame, 13))(frame, &height));
            var shrink = Math.Min(1, (double)MaxDimension / Math.Max(width, height));
            uint scaledWidth = Math.Max(1, (uint)(width * shrink)), scaledHeight = Math.Max(1, (uint)(height * shrink));
            // A BitmapTransform to that size (ScaledWidth, ScaledHeight), smoothed (Fant = 3).
            transform = Activate("Windows.Graphics.Imaging.BitmapTransform", IidTransform);
            Check(((delegate* unmanaged<nint, uint, int>)Slot(transform, 7))(transform, scaledWidth));
            Check(((delegate* unmanaged<nint, uint, int>)Slot(transform, 9))(transform, scaledHeight));
            Check(((delegate* unmanaged<nint, int, int>)Slot(transform, 11))(transform, 3));
            // GetSoftwareBitmapAsync(Bgra8 = 87, premultiplied, transform, EXIF ignored, no colour management)
            frameWithBitmap = Query(decoder, IidFrameWithSoftwareBitmap);
            Check(((delegate* unmanaged<nint, int, int, nint, int, int, nint*, int>)Slot(frameWithBitmap, 8))(
                frameWithBitmap, 87, 0, transform, 0, 0, &operation));
            bitmap = Await(operation, token);
            double scaleX = (double)width / scaledWidth, scaleY = (double)height / scaledHeight;
            // IOcrEngine.RecognizeAsync(bitmap)
            Check(((delegate* unmanaged<nint, nint, nint*, int>)Slot(engine, 6))(engine, bitmap, &operation));
            result = Await(operation, token);
            Check(Get(result, 6, &lines)); // IOcrResult.Lines
            var words = new List<OcrWord>();
            for (uint l = 0, count = Count(lines); l < count; l++)
            {
                nint line = At(lines, l), lineWords = 0;
                try
                {
                    Check(Get(line, 6, &lineWords)); // IOcrLine.Words
                    for (uint w = 0, n = Count(lineWords); w < n; w++)
                    {
                        nint word = At(lineWords, w), text = 0;
                        try
                        {
                            // IOcrWord.BoundingRect (X, Y, Width, Height as floats) and IOcrWord.Text
                            Check(((delegate* unmanaged<nint, float*, int>)Slot(word, 6))(word, box));
                            Check(Get(word, 7, &text));
                            words.Add(new OcrWord(Read(text),
                                new Rect(box[0] * scaleX, box[1] * scaleY, box[2] * scaleX, box[3] * scaleY), (int)l));
                        }
                        finally { WindowsDeleteString(text); Release(word); }
                    }
                }
                finally { Release(lineWords); Release(line); }
            }
            return words;
        }
        finally
        {
            Close(bitmap);
            Close(stream);
            Release(lines); Release(result); Release(bitmap); Release(frameWithBitmap); Release(transform); Release(frame);
            Release(decoder); Release(stream);
        }
    }

    /// <summary>
    /// The OCR engine in the Windows display language when its OCR is installed, otherwise in the
    /// first language of the user's profile that has it. MaxDimension is read from the engine.
    /// </summary>
    private static unsafe nint Engine()
    {
        if (_engine != 0) return _engine;
        var statics = Factory("Windows.Media.Ocr.OcrEngine", IidOcrStatics);
        nint languages = 0, language = 0, tag = 0, engine = 0;
        try
        {
            uint max;
            Check(((delegate* unmanaged<nint, uint*, int>)Slot(statics, 6))(statics, &max)); // MaxImageDimension
            MaxDimension = (int)max;
            var name = CultureInfo.CurrentUICulture.Name;
            if (name.Length > 0)
            {
                languages = Factory("Windows.Globalization.Language", IidLanguageFactory);
                tag = Str(name);
                // ILanguageFactory.CreateLanguage(tag), then IOcrEngineStatics.TryCreateFromLanguage
                Check(((delegate* unmanaged<nint, nint, nint*, int>)Slot(languages, 6))(languages, tag, &language));
                Check(((delegate* unmanaged<nint, nint, nint*, int>)Slot(statics, 9))(statics, language, &engine));
            }
            if (engine == 0) Check(Get(statics, 10, &engine)); // TryCreateFromUserProfileLanguages
            if (engine == 0) throw new InvalidOperationException("ocr-language-missing");
            return _engine = engine;
        }
        finally
        {
            WindowsDeleteString(tag);
            Release(language); Release(languages); Release(statics);
        }
    }

    /// <summary>
    /// An IRandomAccessStream over a memory stream holding data (empty for null); memory is the
    /// IStream under it, from which what a writer put in the stream can be read back.
    /// </summary>
    internal static nint RandomAccess(byte[]? data, out nint memory)
    {
        memory = SHCreateMemStream(data!, (uint)(data?.Length ?? 0));
        if (memory == 0) throw new OutOfMemoryException();
        Check(CreateRandomAccessStreamOverStream(memory, 0, in IidRandomAccessStream, out var stream));
        return stream;
    }

    /// <summary>
    /// Waits for a WinRT asynchronous operation by polling its IAsyncInfo, then returns its result
    /// (IAsyncOperation.GetResults, slot 8); an IAsyncAction has no result and gives 0. The
    /// operation is released here. A cancelled token cancels the operation.
    /// </summary>
    internal static unsafe nint Await(nint operation, CancellationToken token, bool result = true)
    {
        var info = Query(operation, IidAsyncInfo);
        try
        {
            // AsyncStatus: 0 started, 1 completed, 2 canceled, 3 error.
            int status;
            while (true)
            {
                Check(((delegate* unmanaged<nint, int*, int>)Slot(info, 7))(info, &status));
                if (status != 0) break;
                if (token.IsCancellationRequested) ((delegate* unmanaged<nint, int>)Slot(info, 9))(info);
                Thread.Sleep(5);
            }
            if (status == 2) throw new OperationCanceledException(token);
            if (status == 3)
            {
                int error;
                Check(((delegate* unmanaged<nint, int*, int>)Slot(info, 8))(info, &error));
                Check(error);
            }
            nint value = 0;
            if (result) Check(Get(operation, 8, &value));
            return value;
        }
        finally
        {
            ((delegate* unmanaged<nint, int>)Slot(info, 10))(info); // IAsyncInfo.Close
            Release(info);
            Release(operation);
        }
    }

    /// <summary>Calls a method whose only argument is one out pointer: a getter of an object or an HSTRING.</summary>
    internal static unsafe int Get(nint com, int slot, nint* value)
        => ((delegate* unmanaged<nint, nint*, int>)Slot(com, slot))(com, value);

    /// <summary>A new instance of an activatable runtime class (IActivationFactory.ActivateInstance), as iid.</summary>
    internal static unsafe nint Activate(string runtimeClass, Guid iid)
    {
        var factory = Factory(runtimeClass, IidActivationFactory);
        nint instance = 0;
        try
        {
            Check(Get(factory, 6, &instance));
            return Query(instance, iid);
        }
        finally { Release(instance); Release(factory); }
    }

    /// <summary>IClosable.Close, for objects that hold a stream or pixels beyond their last reference.</summary>
    internal static unsafe void Close(nint com)
    {
        if (com == 0) return;
        var closable = Query(com, IidClosable);
        try { Check(((delegate* unmanaged<nint, int>)Slot(closable, 6))(closable)); }
        finally { Release(closable); }
    }

    // IVectorView: GetAt is slot 6 and Size slot 7.
    private static unsafe uint Count(nint vector)
    {
        uint size;
        Check(((delegate* unmanaged<nint, uint*, int>)Slot(vector, 7))(vector, &size));
        return size;
    }

    private static unsafe nint At(nint vector, uint index)
    {
        nint item;
        Check(((delegate* unmanaged<nint, uint, nint*, int>)Slot(vector, 6))(vector, index, &item));
        return item;
    }
}
