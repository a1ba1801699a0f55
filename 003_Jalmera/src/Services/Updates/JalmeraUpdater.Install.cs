using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Jalmera.Services.Updates;

/// <summary>
/// Busca, baja, verifica e instala actualizaciones de Jalmera, y si en el camino queda algo
/// a medias, lo reanuda.
/// </summary>
/// <param name="dataRoot">
/// El directorio propio de Jalmera: todo lo que escribe el actualizador — descargas, log de
/// actualizaciones, resultado de la instalación — cuelga de acá. La carpeta de
/// instalación queda sólo para el paquete.
/// </param>
/// <param name="installRoot">Carpeta de instalación del owner; null si Jalmera está instalado por otro lado.</param>
/// <param name="installed">Versión que corre ahora.</param>
/// <param name="handler">Solo para que los tests bajen de un canal falso: fuera de ahí no se usa.</param>
/// <param name="channelBase">Carpeta del canal donde se baja; por omisión UpdateTrust.Channel.</param>
/// <param name="verify">Verificación de la firma; en producción es UpdateTrust.Verify.</param>
/// <param name="delay">Para no esperar de verdad entre reintentos en los tests.</param>
public sealed partial class JalmeraUpdater : IDisposable
{
    /// <summary>Tope de descarga.</summary>
    private const long MaxPackage = 1024L * 1024 * 1024;

    private readonly string _root;
    private readonly string _updates;
    private readonly string _log;
    private readonly string? _installRoot;
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly Func<byte[], byte[], bool> _verify;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly SemaphoreSlim _running = new( 1, 1 );
    private readonly Stopwatch _sinceChange = Stopwatch.StartNew();
    private UpdateManifest? _manifest;

    public JalmeraUpdater( string dataRoot,
                        string? installRoot,
                        Version installed,
                        HttpMessageHandler? handler = null,
                        Uri? channelBase = null,
                        Func<byte[], byte[], bool>? verify = null,
                        Func<TimeSpan, CancellationToken, Task>? delay = null )
    {
        _root = dataRoot;

        _installRoot = installRoot;

        Installed = installed;

        _updates = Path.Combine( dataRoot, "Updates" );

        _log = Path.Combine( dataRoot, "Diagnostics", "updates.jsonl" );
        // Redirects are disabled on the real handler, so a package request cannot be sent to
        // another host. The timeout is infinite because per-attempt limits are set with linked
        // tokens instead.
        _http = new HttpClient( handler ?? new HttpClientHandler { AllowAutoRedirect = false } )
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        _base = channelBase ?? UpdateTrust.Channel;

        _verify = verify ?? UpdateTrust.Verify;

        _delay = delay ?? Task.Delay;

        // With no install root there is nowhere for the installer to write, so the updater starts
        // as Unavailable.
        Stage = installRoot is null ? UpdateStage.Unavailable : UpdateStage.Idle;
    }

    /// <summary>La versión que corre este proceso, de un solo lugar.</summary>
    public static Version CurrentVersion
    {
        get
        {
            // Missing or unparsable version text falls back to 0.0, which is older than any real
            // version. For example, "1.4.2-beta+abc" becomes 1.4.2.
            var text = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

            // La informational version puede traer +hash o un sufijo "-": se corta antes.
            return Version.TryParse( text.Split( '+', '-' )[0], out var parsed ) ? parsed : new Version( 0, 0 );
        }
    }

    /// <summary>
    /// La carpeta de instalación asumida: directorio padre del propio ejecutable, si el
    /// despliegue es de taller y ahí hay un version.txt. Si no, null.
    /// </summary>
    public static string? InstallRootOf( string baseDirectory )
    {
        // The candidate root is the parent of the executable's folder. It is used only in a
        // Workshop deployment that has a version.txt there.
        var candidate = Path.GetFullPath( Path.Combine( baseDirectory, ".." ) );

        return Deployment.Current.Workshop && File.Exists( Path.Combine( candidate, "version.txt" ) ) ? candidate : null;
    }

    public Version Installed { get; }      // La que corre
    public UpdateStage Stage { get; private set; }
    /// <summary>Código del motivo del último estado Failed, sin texto ni versión embebidos.</summary>
    public string? ErrorCode { get; private set; }

    public Version? Available => _manifest?.Version;
    public string? Notes => _manifest?.Notes;

    /// <summary>Descarga: lo que lleva, de lo que pesa.</summary>
    public long Received { get; private set; }
    public long Total => _manifest?.Size ?? 0;

    /// <summary>Resultado de la última ejecución del instalador, leído la vuelta que sigue.</summary>
    public string? LastResult { get; private set; }
    public string? LastResultVersion { get; private set; }

    /// <summary>Avisa a la ventana/puente que el estado cambió (sin prisa: los avances de porcentaje se acotan acá).</summary>
    public event Action? Changed;

    public void Dispose()
    {
        _http.Dispose();

        _running.Dispose();
    }

    private void Set( UpdateStage stage, string? error = null )
    {
        Stage = stage;

        ErrorCode = error;

        Changed?.Invoke();
    }

    private string Channel()
    {
        try
        {
            var path = Path.Combine( _root, "update-channel.txt" );

            var value = File.ReadAllText( path ).Trim();

            // Only a short lowercase slug is accepted. Anything else, an unreadable file or a
            // missing file falls back to "taller".
            if ( Regex.IsMatch( value, "^[a-z0-9-]{1,32}$" ) )
            {
                return value;
            }
        }
        catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
        {
        }

        return "taller";
    }

    private void Log( string action, string? version, string result )
    {
        try
        {
            // Logging is best effort: I/O and permission errors are swallowed so a log failure
            // never stops an update.
            Directory.CreateDirectory( Path.GetDirectoryName( _log )! );

            File.AppendAllText( _log, JsonSerializer.Serialize( new { at = DateTimeOffset.UtcNow, action, version, result } ) + "\n" );
        }
        catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
        {
        }
    }

    // Los nombres derivados de la versión no se derivan mas que en un lugar cada uno,
    // y los del resultado que escribe el instalador siguen siendo del instalador.
    private string Zip( Version? v ) => Path.Combine( _updates, $"{v}.zip" );
    private string Saved( Version? v ) => Path.Combine( _updates, $"{v}.manifest.json" );
    private string Rejected => Path.Combine( _updates, "rechazada.txt" );

    private static string Hash( string file )
    {
        using var stream = File.OpenRead( file );

        // The hash is uppercase hex; callers compare it without regard to case.
        return Convert.ToHexString( SHA256.HashData( stream ) ).ToUpperInvariant();
    }

    private bool IsRejected( Version v )
    {
        try
        {
            return File.Exists( Rejected ) && File.ReadAllText( Rejected ).Trim() == v.ToString();
        }
        catch ( IOException )
        {
            return false;
        }
    }

    private static readonly JsonSerializerOptions Wire = new( JsonSerializerDefaults.Web )
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// El único lugar donde los bytes de un manifest se vuelven UpdateManifest: el sobre
    /// {"payload": base64, "signature": base64} tiene que verificar y el canal ser el pedido.
    /// Cualquier falla es UpdateRejected.
    /// </summary>
    private UpdateManifest Parse( byte[] envelope, string channel )
    {
        try
        {
            using var document = JsonDocument.Parse( envelope );

            var payload = document.RootElement.GetProperty( "payload" ).GetBytesFromBase64();

            var signature = document.RootElement.GetProperty( "signature" ).GetBytesFromBase64();

            // The signature covers the payload bytes as sent; they are read only after it verifies.
            // A manifest signed for another channel is not replayed on this one.
            if ( _verify( payload, signature ) && JsonSerializer.Deserialize<UpdateManifest>( payload, Wire ) is { } m && m.Channel == channel )
            {
                return m;
            }
        }
        catch ( Exception exception ) when ( exception is JsonException or KeyNotFoundException or InvalidOperationException
                                                 or FormatException or CryptographicException or ArgumentException )
        {
        }

        throw new UpdateRejected( "update-signature" );
    }

    /// <summary>El zip de la versión está bajado entero y con el hash del manifest.</summary>
    private bool Complete( UpdateManifest m ) =>
        File.Exists( Zip( m.Version ) ) && Hash( Zip( m.Version ) ).Equals( m.Sha256, StringComparison.OrdinalIgnoreCase );

    /// <summary>
    /// Al reabrir, un manifest guardado que sigue verificando, es más nuevo que la versión que
    /// corre, no fue rechazado y tiene el paquete completo deja otra vez Ready.
    /// </summary>
    public void RestoreReady()
    {
        if ( _installRoot is null || !Directory.Exists( _updates ) )
        {
            return;
        }

        UpdateManifest? ready = null;

        foreach ( var path in Directory.GetFiles( _updates, "*.manifest.json" ) )
        {
            try
            {
                var m = Parse( File.ReadAllBytes( path ), Channel() );

                if ( m.Version > Installed && !IsRejected( m.Version ) && m.Version > ready?.Version && Complete( m ) )
                {
                    ready = m;
                }
            }
            catch ( Exception exception ) when ( exception is UpdateRejected or IOException or UnauthorizedAccessException )
            {
            }
        }

        if ( ready is not null )
        {
            _manifest = ready;

            Set( UpdateStage.Ready );
        }
    }

    /// <summary>
    /// Vuelve a verificar el manifest guardado y el zip, lo desarma en Updates y confirma
    /// versión, instalador y despliegue. Devuelve la carpeta del paquete.
    /// </summary>
    public string PreparePackage()
    {
        var m = _manifest ?? throw new InvalidOperationException( "update-none" );

        try
        {
            // Both the saved manifest and the zip are read again from disk here, so a change made
            // after the download is caught before unpacking.
            var manifest = File.ReadAllBytes( Saved( m.Version ) );

            if ( Parse( manifest, m.Channel ).Sha256 != m.Sha256 || !Hash( Zip( m.Version ) ).Equals( m.Sha256, StringComparison.OrdinalIgnoreCase ) )
            {
                throw new UpdateRejected( "update-integrity" );
            }

            var stage = Path.Combine( _updates, $"paquete-{m.Version}" );

            // Any earlier extraction is removed first, because ExtractToDirectory fails on files
            // that already exist.
            if ( Directory.Exists( stage ) )
            {
                Directory.Delete( stage, recursive: true );
            }

            System.IO.Compression.ZipFile.ExtractToDirectory( Zip( m.Version ), stage );

            // The package must declare the same version as the manifest, include the installer
            // script and load as a Workshop deployment. Otherwise the extracted folder is removed.
            if ( File.ReadAllText( Path.Combine( stage, "version.txt" ) ).Trim() != m.Version.ToString()
                 || !File.Exists( Path.Combine( stage, "Instalar-Jalmera.ps1" ) )
                 || !Deployment.Load( Path.Combine( stage, "App" ) ).Workshop )
            {
                Directory.Delete( stage, recursive: true );

                throw new UpdateRejected( "update-integrity" );
            }

            return stage;
        }
        catch ( Exception exception ) when ( exception is IOException or InvalidDataException or UnauthorizedAccessException )
        {
            Log( "prepare", m.Version.ToString(), exception.GetType().Name );

            throw new UpdateRejected( "update-integrity" );
        }
    }

    public void StartInstaller( string package )
    {
        var start = new ProcessStartInfo( "powershell.exe" )
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = package
        };

        // Passing each argument through ArgumentList keeps paths containing spaces intact. The PID
        // lets the script wait for this process to exit before it replaces files.
        foreach ( var argument in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
            "-File", Path.Combine( package, "Instalar-Jalmera.ps1" ), "-Actualizacion",
            "-EsperarProceso", Environment.ProcessId.ToString(),
            "-InstallRoot", _installRoot!, "-DataRoot", _root
        } )
        {
            start.ArgumentList.Add( argument );
        }

        // Si el entorno fija una raiz para los accesos directos, el instalador la recibe;
        // si no, elige el escritorio como siempre.
        var shortcutRoot = Environment.GetEnvironmentVariable( "JALMERA_SHORTCUT_ROOT" );

        if ( !string.IsNullOrEmpty( shortcutRoot ) )
        {
            start.ArgumentList.Add( "-ShortcutRoot" );
            start.ArgumentList.Add( shortcutRoot );
        }

        using var installer = Process.Start( start ) ?? throw new UpdateRejected( "update-install" );

        Log( "install", _manifest?.Version.ToString(), "started" );

        // Esto SOLO instala: no cierra Jalmera. El instalador espera al PID de este proceso.
        Set( UpdateStage.Installing, null );
    }

    /// <summary>
    /// Si el instalador no llegó a cerrar este proceso, se vuelve al estado anterior.
    /// </summary>
    public void InstallerDidNotStop()
    {
        // Only rolls back while installing, so a Failed or Idle state set meanwhile is left alone.
        if ( Stage == UpdateStage.Installing )
        {
            Log( "install", _manifest?.Version.ToString(), "cancelled" );

            RestoreOrIdle();
        }
    }

    /// <summary>Vuelve disponible si hay un manifest verificado, si no a inactivo.</summary>
    private void RestoreOrIdle()
    {
        // Idle is set before RestoreReady so that the stage ends up Idle when no verified manifest
        // is restored.
        Stage = UpdateStage.Idle;

        RestoreReady();

        Changed?.Invoke();
    }

    public void Fail( string code )
    {
        Log( "install", _manifest?.Version.ToString(), code );

        Set( UpdateStage.Failed, code );
    }

    /// <summary>Si la versión que corre es la que quedó pendiente de confirmar, deja la
    /// marca de confirmada.</summary>
    public void ConfirmIfPending()
    {
        try
        {
            var pending = Path.Combine( _updates, "pendiente-confirmar.txt" );

            // The confirmation mark is written only when the running version equals the one the
            // installer left pending.
            if ( File.Exists( pending ) && File.ReadAllText( pending ).Trim() == Installed.ToString() )
            {
                var confirmation = Path.Combine( _updates, $"confirmada-{Installed}.ok" );

                File.WriteAllText( confirmation, DateTimeOffset.UtcNow.ToString( "o" ) );

                Log( "confirm", Installed.ToString(), "ok" );
            }
        }
        catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
        {
        }
    }

    /// <summary>
    /// Levanta el resultado que dejó el instalador, lo entrega a la ventana una vez y
    /// ordena Updates.
    /// </summary>
    public void ReadResult()
    {
        try
        {
            var result = Path.Combine( _updates, "resultado.json" );

            if ( File.Exists( result ) )
            {
                using var document = JsonDocument.Parse( File.ReadAllText( result ) );

                LastResult = document.RootElement.GetProperty( "status" ).GetString();

                LastResultVersion = document.RootElement.GetProperty( "version" ).GetString();

                // El resultado se consume una sola vez: se renombra después de leerlo.
                File.Move( result, result + ".leido", overwrite: true );

                Log( "result", LastResultVersion, LastResult ?? "" );

                Changed?.Invoke();
            }

            // Las versiones anteriores a la que corre, o la rechazada, no sirven para nada
            // y no se acumulan de mes a mes. Lo que guarda algo diferente al nombre de una
            // versión se deja quieto.
            if ( !Directory.Exists( _updates ) || File.Exists( Path.Combine( _updates, "pendiente-confirmar.txt" ) ) )
            {
                return;
            }

            foreach ( var path in Directory.GetFileSystemEntries( _updates ) )
            {
                // This matches version-named entries such as "2.3.zip", "2.3.zip.partial",
                // "2.3.manifest.json", "paquete-2.3" and "confirmada-2.3.ok". Other names never
                // match and are kept.
                var match = Regex.Match( Path.GetFileName( path ), @"^(?:paquete-|confirmada-)?(\d+(?:\.\d+)+?)(?:\.ok|\.zip(?:\.partial)?|\.manifest\.json)?$" );

                // An entry is removed when its version is not newer than the running one, or is
                // the rejected one.
                if ( match.Success && Version.TryParse( match.Groups[1].Value, out var file ) && ( file <= Installed || IsRejected( file ) ) )
                {
                    if ( Directory.Exists( path ) )
                    {
                        Directory.Delete( path, recursive: true );
                    }
                    else
                    {
                        File.Delete( path );
                    }
                }
            }
        }
        catch ( Exception exception )
                  when ( exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException )
        {
        }
    }

    /// <summary>
    /// El único criterio de ocioso: voz viva, Kira ocupada o cualquier tecla/puntero
    /// reciente impiden instalar.
    /// </summary>
    public static bool MayInstall( bool voiceRunning, bool kiraBusy, TimeSpan inputIdle, TimeSpan required )
    {
        return !voiceRunning && !kiraBusy && inputIdle >= required;
    }

    [System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential )]
    private struct LastInput
    {
        public uint Size;
        public uint Time;
    }

    [System.Runtime.InteropServices.DllImport( "user32.dll" )]
    private static extern bool GetLastInputInfo( ref LastInput info );

    /// <summary>Tiempo desde la última tecla o puntero en la sesión.</summary>
    public static TimeSpan InputIdle()
    {
        // Size must be the struct's byte size (two uints, 8 bytes) for the call to fill it in. A
        // failed call reports zero idle time, which blocks installing.
        var info = new LastInput { Size = 8 };

        if ( !GetLastInputInfo( ref info ) )
        {
            return TimeSpan.Zero;
        }

        unchecked
        {
            // Both values are millisecond tick counts that wrap around. Unsigned subtraction still
            // gives the right gap across a wrap, for example 5 − 4294967290 gives 11.
            return TimeSpan.FromMilliseconds( (uint)Environment.TickCount - info.Time );
        }
    }
}
