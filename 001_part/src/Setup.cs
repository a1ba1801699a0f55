/*
 * Extracts a zip embedded as a resource into a new temporary folder and runs the package's
 * Instalar-Jalmera.cmd through the command interpreter, passing on the setup's own arguments and
 * returning the script's exit code. Before the script starts, ChannelFile writes an embedded
 * update channel into a per-user data folder and keeps the earlier content, so that a nonzero exit
 * can put it back. Any exception prints its message, waits for Enter and returns 1. The temporary
 * folder is deleted at the end whether or not the run succeeded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

internal static class Setup
{
    private static int Main(string[] args)
    {
        Console.Title = "Instalando Jalmera Taller";
        Console.WriteLine("Preparando la instalacion de Jalmera Taller...");
        // The first eight hex characters of a GUID give each run its own extraction folder.
        string tempDir = Path.Combine(Path.GetTempPath(),
            "JalmeraTallerSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jalmera-Taller.zip"))
            {
                if (zip == null)
                {
                    throw new InvalidOperationException("El instalador no contiene el paquete de Jalmera.");
                }
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
                {
                    archive.ExtractToDirectory(tempDir);
                }
            }
            string launcher = Path.Combine(tempDir, "Instalar-Jalmera.cmd");
            if (!File.Exists(launcher))
            {
                throw new InvalidOperationException("El paquete no contiene Instalar-Jalmera.cmd.");
            }
            // El canal de actualizaciones (canal.txt) se aplica antes de instalar
            // y se restaura si la instalacion falla.
            ChannelFile channel = ChannelFile.Apply(tempDir);
            string comspec = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            ProcessStartInfo si = new ProcessStartInfo(
                comspec, "/c \"\"" + launcher + "\"" + QuoteArgs(args) + "\"");
            si.WorkingDirectory = tempDir;
            si.UseShellExecute = false;
            int code;
            using (Process p = Process.Start(si))
            {
                p.WaitForExit();
                code = p.ExitCode;
            }
            // A nonzero exit code is the only case that restores the channel, and that happens
            // only when a channel was applied.
            if (code != 0 && channel != null)
            {
                channel.Restore();
            }
            return code;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("No se pudo instalar Jalmera Taller: " + ex.Message);
            Console.WriteLine("Pulsa Enter para cerrar.");
            Console.ReadLine();
            return 1;
        }
        finally
        {
            // Errors during cleanup are swallowed so they cannot replace the exit code that was
            // already chosen.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    private static string QuoteArgs(string[] args)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string a in args)
        {
            // Each argument gets a leading space, and its embedded quotes are doubled inside the
            // surrounding quotes.
            sb.Append(" \"").Append(a.Replace("\"", "\"\"")).Append('"');
        }
        return sb.ToString();
    }
}

// Escribe el canal de actualizaciones (canal.txt del instalador) en la carpeta de
// datos del usuario antes de instalar. Si la instalacion falla se restaura lo que
// hubiera antes.
internal sealed class ChannelFile
{
    private readonly string _path;
    private readonly string _previous;

    private ChannelFile(string path, string previous)
    {
        _path = path;
        _previous = previous;
    }

    /// <summary>
    /// Returns null when the setup has no canal.txt resource. The target folder name comes from
    /// dataFolder in App/deployment.json when that file matches, and is Jalmera-Taller otherwise.
    /// </summary>
    public static ChannelFile Apply(string packageDir)
    {
        string channel;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("canal.txt"))
        {
            if (s == null) return null;
            using (StreamReader reader = new StreamReader(s))
            {
                channel = reader.ReadToEnd().Trim();
            }
        }
        // After trimming, the value must be 1 to 32 lowercase letters, digits or hyphens. For
        // example, "beta-2" passes, while "Beta" or an empty value throws.
        if (!Regex.IsMatch(channel, "^[a-z0-9-]{1,32}$"))
        {
            throw new InvalidOperationException("Canal de actualizaciones no valido en el instalador.");
        }
        string folderName = "Jalmera-Taller";
        string deployment = Path.Combine(packageDir, "App", "deployment.json");
        if (File.Exists(deployment))
        {
            // The character class allows no path separators, so the name stays a single folder
            // under LocalApplicationData.
            Match m = Regex.Match(File.ReadAllText(deployment), "\"dataFolder\"\\s*:\\s*\"([A-Za-z0-9 ._-]{1,64})\"");
            if (m.Success) folderName = m.Groups[1].Value;
        }
        string dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folderName);
        string file = Path.Combine(dataDir, "update-channel.txt");
        // The old content is read before the write. Null means the file did not exist yet.
        string previous = File.Exists(file) ? File.ReadAllText(file) : null;
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(file, channel, new UTF8Encoding(false));
        Console.WriteLine("Canal de actualizaciones: " + channel);
        return new ChannelFile(file, previous);
    }

    public void Restore()
    {
        try
        {
            // A null previous value means Apply created the file, so undoing the change deletes
            // it.
            if (_previous == null) File.Delete(_path);
            else File.WriteAllText(_path, _previous, new UTF8Encoding(false));
        }
        catch { }
    }
}
