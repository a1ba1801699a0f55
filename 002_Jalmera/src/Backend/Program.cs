using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jalmera.Backend;

/// <summary>
/// The start of Jalmera.Backend.exe as BackendLauncher runs it: --stored-key (the DPAPI key file
/// under the data folder) or --kira-relay &lt;scheme://host[:port]&gt; (KIRA's model relay), with
/// JALMERA_DATA_DIR set. Without either argument the provider is taken from
/// JALMERA_ENABLE_PROVIDER and JALMERA_OPENAI_API_KEY or OPENAI_API_KEY, which the launcher strips.
/// </summary>
public static class Program
{
    /// <summary>Where KIRA serves the relay below its address; the provider paths go below it.</summary>
    public const string RelayPath = "/functions/v1/relay/";

    public static void Main(string[] args)
    {
        string data = Environment.GetEnvironmentVariable("JALMERA_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalmera-Taller");
        var options = new BackendOptions();
        if (Environment.GetEnvironmentVariable("JALMERA_OPENAI_BASE_URL") is { Length: > 0 } provider)
            options.ProviderBase = new Uri(provider.TrimEnd('/') + "/");
        int relay = Array.IndexOf(args, "--kira-relay");
        if (relay >= 0 && relay + 1 < args.Length)
        {
            options.RelayBase = new Uri(args[relay + 1].TrimEnd('/') + RelayPath);
            options.ProviderEnabled = true;
            // The launcher expects version 1 from a relay backend, which holds no key of its own.
            options.CredentialVersion = 1;
        }
        else if (args.Contains("--stored-key"))
        {
            options.ProviderEnabled = true;
            ReadStoredKey(options, Path.Combine(data, "Secrets", "provider-key.dpapi"));
        }
        else
        {
            options.ProviderEnabled = Environment.GetEnvironmentVariable("JALMERA_ENABLE_PROVIDER") is "1" or "true";
            options.ProviderKey = Environment.GetEnvironmentVariable("JALMERA_OPENAI_API_KEY")
                ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "";
        }
        // A fresh token each start. The client reads the file on every request, so it is in place
        // before the backend listens; a temporary file keeps a reader from seeing half of it.
        options.ClientToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(data);
        string token = Path.Combine(data, "backend-client.token");
        File.WriteAllText(token + ".tmp", options.ClientToken);
        File.Move(token + ".tmp", token, true);
        VoiceBackend.Create(options).Run();
    }

    /// <summary>
    /// Reads the provider key the client stored for this Windows user. A failure is reported through
    /// ConfigurationError on /health, where the launcher reads it, and the backend still starts.
    /// </summary>
    public static void ReadStoredKey(BackendOptions options, string path)
    {
        if (!File.Exists(path)) { options.ConfigurationError = "key-missing"; return; }
        options.CredentialVersion = File.GetLastWriteTimeUtc(path).Ticks;
        string key;
        try
        {
            // DPAPI exists only on Windows; elsewhere the file can't be read.
            if (!OperatingSystem.IsWindows()) { options.ConfigurationError = "key-unreadable"; return; }
            key = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)).Trim();
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            options.ConfigurationError = "key-unreadable";
            return;
        }
        // The key goes into an Authorization header, so it must be one run of visible ASCII.
        if (key.Length == 0 || key.Any(c => c is <= ' ' or > '~')) { options.ConfigurationError = "key-format"; return; }
        options.ProviderKey = key;
    }
}
