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

    // Tope de ambos lados del cuadro, en píxeles.
    public static int MaxDimension { get; private set; } = 2600;

    /// <summary>
    /// Calls are serialized by Gate, so a second caller waits; cancellation can end the wait before
    /// the engine is touched.
    /// </summary>
    public static async Task<IReadOnlyList<OcrWord>> RecognizeAsync(byte[] image, CancellationToken token)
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

    private static nint Factory(string runtimeClass, Guid iid)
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

    private static nint Query(nint unknown, Guid iid)
    {
        Check(Marshal.QueryInterface(unknown, in iid, out var result));
        return result;
    }
    /// <summary>
    /// Reads entry number slot from the object's vtable; the index must match the interface layout
    /// or the call jumps to the wrong method.
    /// </summary>
    private static unsafe void* Slot(nint com, int slot) => (void*)((*(nint**)com)[slot]);

    private static void Release(nint com)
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
    private static void Check(int hr)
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
}
