using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Jalmera.Services.Updates;

public sealed partial class JalmeraUpdater
{
    /// <summary>
    /// Busca el manifest firmado del canal y, si trae una versión más nueva que se puede
    /// instalar, lo guarda y baja el paquete hasta dejarlo Ready. Corre desde un async void:
    /// sólo la cancelación sale de acá, todo lo demás queda en Stage y ErrorCode.
    /// </summary>
    public async Task CheckAsync( bool manual, CancellationToken token )
    {
        // Without a channel there is nothing to check, an install in progress is left alone, and
        // a check that arrives while another runs returns at once.
        if ( Stage is UpdateStage.Unavailable or UpdateStage.Installing || !await _running.WaitAsync( 0, token ) )
        {
            return;
        }

        try
        {
            Set( UpdateStage.Checking );

            var channel = Channel();

            // The manifest gets the same 30 s limit as a package attempt.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource( token );

            limit.CancelAfter( TimeSpan.FromSeconds( 30 ) );

            var envelope = await _http.GetByteArrayAsync( new Uri( _base, $"{channel}/manifest.json" ), limit.Token );

            var m = Parse( envelope, channel );

            if ( m.Version <= Installed )
            {
                Set( UpdateStage.UpToDate );

                return;
            }

            if ( m.Size <= 0 || m.Size > MaxPackage )
            {
                throw new UpdateRejected( "update-integrity" );
            }

            // From here on the manifest is kept even when the run fails, so the bar keeps offering
            // the retry.
            _manifest = m;

            // A version the installer rolled back is offered again only when asked for by hand.
            if ( IsRejected( m.Version ) && !manual )
            {
                Fail( "update-rolled-back" );

                return;
            }

            Directory.CreateDirectory( _updates );

            File.WriteAllBytes( Saved( m.Version ), envelope );

            Set( UpdateStage.Available );

            // A package already complete from an earlier run is not downloaded again.
            if ( !Complete( m ) )
            {
                await DownloadAsync( m, token );
            }

            Log( "download", m.Version.ToString(), "ok" );

            Set( UpdateStage.Ready );
        }
        catch ( UpdateRejected rejected )
        {
            Fail( rejected.Message );
        }
        catch ( Exception exception ) when ( exception is not OperationCanceledException || !token.IsCancellationRequested )
        {
            // A full disk is told as such, even wrapped by the download retries; any other network,
            // file or time failure means the channel could not be used this time.
            Fail( DiskFull( exception ) || DiskFull( exception.InnerException ) ? "update-disk" : "update-offline" );
        }
        finally
        {
            _running.Release();
        }
    }

    // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL.
    private static bool DiskFull( Exception? exception ) =>
        exception is IOException { HResult: unchecked( (int)0x80070070 ) or unchecked( (int)0x80070027 ) };

    /// <summary>
    /// Up to five attempts share one ".partial" file, so each retry resumes from whatever bytes
    /// earlier attempts left. Only a complete file of the manifest size and hash is moved to the
    /// final zip name.
    /// </summary>
    private async Task DownloadAsync( UpdateManifest m, CancellationToken token )
    {
        // Streaming con reintentos: el archivo crece y cada intento pide, con Range,
        // desde lo que ya hay.
        string partial = Zip( m.Version ) + ".partial";

        Exception? last = null;

        for ( var attempt = 0; attempt < 5; attempt++ )
        {
            if ( attempt > 0 )
            {
                // Backoff grows as 5·n² seconds, capped at 60: 5, 20, 45 and then 60 before the
                // fifth attempt.
                await _delay( TimeSpan.FromSeconds( Math.Min( 60, 5 * attempt * attempt ) ), token );
            }

            try
            {
                await DownloadOnceAsync( m, partial, token );
                // Clearing the last exception marks success, so the check after the loop only
                // throws when every attempt failed.
                last = null;
                break;
            }
            catch ( Exception exception ) when ( exception is HttpRequestException or IOException
                || exception is OperationCanceledException && !token.IsCancellationRequested )
            {
                // A cancellation caught here came from a per-attempt 30 s limit, not from the
                // caller's token, so it is retried. A caller cancel, or any other exception,
                // leaves the loop at once.
                last = exception;

                Log( "download", m.Version.ToString(),
                     $"cut:{exception.GetType().Name} at {( File.Exists( partial ) ? new FileInfo( partial ).Length : 0 )}" );
            }
        }

        if ( last is not null )
        {
            throw new IOException( "download", last );
        }

        // The size and hash are checked over the whole file because a resumed download is pieced
        // together from several responses. A mismatch deletes the file so that the next run starts
        // from zero.
        if ( new FileInfo( partial ).Length != m.Size
             || !Hash( partial ).Equals( m.Sha256, StringComparison.OrdinalIgnoreCase ) )
        {
            File.Delete( partial );
            throw new UpdateRejected( "update-integrity" );
        }

        File.Move( partial, Zip( m.Version ), overwrite: true );
    }


    private async Task DownloadOnceAsync( UpdateManifest m, string partial, CancellationToken token )
    {
        var existing = File.Exists( partial ) ? new FileInfo( partial ).Length : 0L;

        // A partial larger than the package cannot be a prefix of it, so it is discarded rather
        // than resumed.
        if ( existing > m.Size )
        {
            File.Delete( partial );

            existing = 0;
        }

        // A partial that already has the full size needs no request. The caller still checks its
        // hash.
        if ( existing == m.Size )
        {
            return;
        }

        Received = existing;

        Set( UpdateStage.Downloading, null );

        using var request = new HttpRequestMessage( HttpMethod.Get, new Uri( _base, m.Package ) );

        if ( existing > 0 )
        {
            request.Headers.Range = new RangeHeaderValue( existing, null );
        }

        // This limit only bounds the wait for response headers; each read gets its own 30 s limit
        // below.
        using var attemptLimit = CancellationTokenSource.CreateLinkedTokenSource( token );

        attemptLimit.CancelAfter( TimeSpan.FromSeconds( 30 ) );

        using var response = await _http.SendAsync( request, HttpCompletionOption.ResponseHeadersRead, attemptLimit.Token );

        // A 416 means the server will not serve from the current offset. The partial is deleted so
        // that the next attempt asks for the whole file.
        if ( response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable )
        {
            File.Delete( partial );

            throw new IOException( "range" );
        }

        response.EnsureSuccessStatusCode();

        // A resume only counts if the server answered 206 starting exactly at our offset. A plain
        // 200 resends the whole file, so the partial is truncated and rewritten from zero.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent
                      && response.Content.Headers.ContentRange?.From == existing;

        if ( !resumed )
        {
            existing = 0;
        }

        await using ( var source = await response.Content.ReadAsStreamAsync( token ) )
        {
            await using var target = new FileStream( partial,
                                                     resumed ? FileMode.Append : FileMode.Create,
                                                     FileAccess.Write, FileShare.None,
                                                     bufferSize: 256 * 1024, useAsync: true );

            var buffer = new byte[256 * 1024];

            while ( true )
            {
                // The stall limit is per read, so a slow but steady download never times out as a
                // whole.
                using var chunk = CancellationTokenSource.CreateLinkedTokenSource( token );

                chunk.CancelAfter( TimeSpan.FromSeconds( 30 ) );

                var read = await source.ReadAsync( buffer, chunk.Token );

                if ( read == 0 )
                {
                    break;
                }

                // Stops as soon as the stream goes past the declared size instead of filling the
                // disk.
                if ( existing + read > m.Size )
                {
                    throw new UpdateRejected( "update-integrity" );
                }

                await target.WriteAsync( buffer.AsMemory( 0, read ), token );

                existing += read;

                Received = existing;

                // Bytes al dia, sin inundar al que escucha.
                if ( _sinceChange.ElapsedMilliseconds > 500 )
                {
                    _sinceChange.Restart();

                    Changed?.Invoke();
                }
            }
        }

        // A stream that ends early surfaces as IOException, so the outer loop retries and resumes.
        if ( existing < m.Size )
        {
            throw new IOException( "short" );
        }
    }
}
