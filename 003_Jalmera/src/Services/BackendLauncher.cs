/*
 * Makes sure a local backend is listening on loopback port 59421 with the expected protocol,
 * provider setup, credential version and build, and returns at once if it already is. Otherwise it
 * stops older copies of the same executable, frees the port, starts the executable with relay or
 * stored-key arguments, and polls health until it matches. The credential version is the write
 * time of the stored key file, or the fixed value 1 in relay mode. Every health probe shares one
 * HttpClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalmera.Voice;

namespace Jalmera.Services;

public sealed class BackendLauncher
{
    /// <summary>
    /// Resolved to a full path so the module-path comparison when stopping old processes compares
    /// like with like.
    /// </summary>
    public static string Executable => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Jalmera.Backend", "Jalmera.Backend.exe"));

    /// <summary>
    /// Write-time ticks of the key file; 0 when the file is absent, which EnsureAsync treats as a
    /// missing key.
    /// </summary>
    public static long CredentialVersion(string root)
    {
        var stored = Path.Combine(root, "Secrets", "provider-key.dpapi");
        return File.Exists(stored) ? File.GetLastWriteTimeUtc(stored).Ticks : 0;
    }

    /// <summary>
    /// All conditions must hold; a version of 0 never matches, even if the backend also reports 0.
    /// </summary>
    public static bool Matches(VoiceHealth health, long version) => health.Protocol == 5 && health.ProviderEnabled && health.ProviderConfigured && version != 0 && health.CredentialVersion == version;

    public static int? ListeningPid(string netstat, int port)
    {
        foreach (var line in netstat.Split('\n'))
        {
            // A null separator array splits on any whitespace, so runs of padding spaces collapse.
            var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (fields is not { Length: 5 } || fields[0] != "TCP") continue;
            var local = fields[1];
            if (fields[2] != "0.0.0.0:0" || local != $"127.0.0.1:{port}") continue;
            var pid = fields[4];
            if (int.TryParse(pid, out var value)) return value;
        }
        return null;
    }

    private static int? PortHolder(int port)
    {
        var start = new ProcessStartInfo("netstat", "-ano -p TCP") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("backend-start");
        // Reading all output before waiting keeps a full output pipe from blocking the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return ListeningPid(output, port);
    }

    public async Task EnsureAsync(string root, Uri address, CancellationToken token)
    {
        if (!address.IsLoopback || address.Scheme != Uri.UriSchemeHttp || address.Port != 59421) throw new InvalidOperationException("backend-address");
        // Redirects are disabled and each probe is capped at two seconds.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(2) };
        async Task<VoiceHealth?> Health()
        {
            try { return await http.GetFromJsonAsync<VoiceHealth>("health", token); }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException) { token.ThrowIfCancellationRequested(); return null; }
        }
        // Relay mode needs both the deployment flag and a loadable relay config.
        var relay = Deployment.Current.Relay && Jalmera.Services.Kira.KiraConfig.Load(root) is not null;
        // Relay mode needs no key file, so a fixed nonzero version lets Matches succeed.
        var version = relay ? 1 : CredentialVersion(root);
        var sourceVersion = File.Exists(Executable) ? File.GetLastWriteTimeUtc(Executable).Ticks : 0;
        var existing = await Health();
        // A sourceVersion of 0 skips the build comparison and accepts any running build.
        if (existing is not null && Matches(existing, version) && (sourceVersion == 0 || existing.BuildVersion == sourceVersion)) return;
        // A backend with live sessions is never restarted here.
        if (existing?.ActiveSessions > 0) throw new InvalidOperationException("backend-busy");
        if (version == 0) throw new InvalidOperationException("key-missing");
        if (!File.Exists(Executable)) throw new InvalidOperationException("backend-missing");
        foreach (var candidate in Process.GetProcessesByName("Jalmera.Backend"))
        {
            using (candidate)
            {
                // Only processes running this exact executable are killed; same-named processes
                // elsewhere are skipped.
                if (!string.Equals(Path.GetFullPath(candidate.MainModule?.FileName ?? ""), Executable, StringComparison.OrdinalIgnoreCase)) continue;
                candidate.Kill(); await candidate.WaitForExitAsync(token);
            }
        }
        // If anything still holds the port, it must be a backend; any other process makes the
        // launch fail instead of being killed.
        if (PortHolder(address.Port) is { } pid)
        {
            using var holder = Process.GetProcessById(pid);
            if (!string.Equals(holder.ProcessName, "Jalmera.Backend", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("backend-port");
            holder.Kill(); await holder.WaitForExitAsync(token);
            // Waits up to 20 × 100 ms = 2 s for the port to be released.
            for (var i = 0; i < 20 && PortHolder(address.Port) is not null; i++) await Task.Delay(100, token);
        }
        var start = new ProcessStartInfo(Executable)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(Executable)!
        };
        if (relay)
        {
            start.ArgumentList.Add("--kira-relay"); start.ArgumentList.Add(Jalmera.Services.Kira.KiraConfig.Load(root)!.Url.GetLeftPart(UriPartial.Authority));
        }
        else
            start.ArgumentList.Add("--stored-key");
        start.Environment["JALMERA_DATA_DIR"] = root;
        // Inherited key and provider variables are removed, so the child uses only the source
        // chosen by the argument above.
        start.Environment.Remove("OPENAI_API_KEY"); start.Environment.Remove("JALMERA_OPENAI_API_KEY"); start.Environment.Remove("JALMERA_ENABLE_PROVIDER");
        using var child = Process.Start(start) ?? throw new InvalidOperationException("backend-start");
        // Up to 35 attempts, each a probe of at most 2 s plus a 150 ms pause.
        for (var attempt = 0; attempt < 35; attempt++)
        {
            token.ThrowIfCancellationRequested();
            if (child.HasExited) throw new InvalidOperationException("backend-start");
            var health = await Health();
            // A configuration error reported by the new backend becomes the exception message.
            if (health?.ConfigurationError is { } error) throw new InvalidOperationException(error);
            if (health is not null && Matches(health, version)) return;
            await Task.Delay(150, token);
        }
        throw new InvalidOperationException("backend-start");
    }
}
