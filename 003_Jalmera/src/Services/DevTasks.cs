/*
 * Finds a project root by walking up from the application folder to the first folder that contains
 * the kira-dev PowerShell script. Run then serves three actions. "start" writes the instructions
 * to a file and launches that script in a hidden PowerShell process. "stop" leaves a STOP marker
 * in the task's folder. Any other action reports task states. Every reply is a JSON string with a
 * status and a "say" sentence for the voice. Task state comes only from each task folder's
 * status.json, which this class reads but never writes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalmera.Services;

/// <summary>Los encargos de desarrollo que hace Kira: pedir que ella
/// desarrolle (arranca un encargo supervisado en una copia, nunca toca el
/// proyecto real) y consultar su estado o detenerlos.</summary>
public sealed class DevTasks
{
    /// <summary>
    /// Null when no root was found, which makes every Run call answer "unavailable".
    /// </summary>
    readonly string? _root;

    public DevTasks(string? root = null) => _root = root ?? Find();

    public bool Available => _root != null;

    static string? Find()
    {
        // The nearest ancestor wins: a build output folder under the project resolves to the
        // project folder itself.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "scripts", "kira-dev", "Invoke-DevTask.ps1")))
                return d.FullName;
        return null;
    }

    /// <summary>
    /// Holds one subfolder per task; it dereferences _root, so use it only when Available.
    /// </summary>
    string Tasks => Path.Combine(_root!, "artifacts", "dev-tasks");

    /// <summary>
    /// Any action other than "start" or "stop", including null, is a status query; budget is used
    /// only by "start".
    /// </summary>
    public string Run(string action, string? instructions, string? id, double? budget)
    {
        if (!Available) return Json(new { status = "unavailable", say = "The development runner (scripts\\kira-dev) is not on this computer." });
        // The machine-name comparison ignores case.
        if (!Environment.MachineName.Equals("GAME", StringComparison.OrdinalIgnoreCase))
            return Json(new { status = "refused", say = "Development tasks run only on GAME." });
        if (action == "start")
        {
            instructions = instructions?.Trim();
            // The length is checked after trimming, so surrounding whitespace does not count
            // toward the 20 to 8000 limit.
            if (instructions is null or { Length: < 20 or > 8000 })
                return Json(new { status = "invalid-arguments", say = "Say what to develop in 20 to 8000 characters." });
            // La voz repite la convocatoria como una orden nueva mientras el
            // run visible sigue vivo y ella no ha oído el resultado: dos
            // copias sobre los mismos ficheros cuestan dinero y arriesgan el
            // trabajo. Misma orden activa significa resultado ya pedido.
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(Encoding.UTF8.GetBytes(instructions.ToLowerInvariant())))[..12].ToLowerInvariant();
            // Only received or running tasks are compared, and only when their folder has
            // orden.txt. The match uses the first 12 hex digits of the SHA-256 of the lowercased
            // text, so orders that differ only in case count as the same.
            foreach (var (activeId, state, _) in List().Where(t => t.state is "received" or "running"))
                if (File.Exists(Path.Combine(Tasks, activeId, "orden.txt"))
                    && Convert.ToHexString(System.Security.Cryptography.SHA256
                        .HashData(Encoding.UTF8.GetBytes(Order(activeId).ToLowerInvariant())))[..12].ToLowerInvariant() == digest)
                    return Json(new { status = "duplicate", task = activeId, state, say = "That same development order is already running: it was not started again." });

            // The id comes from local time to the second, so ids sort by start time.
            var newId = "dev-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            Directory.CreateDirectory(Tasks);
            var file = Path.Combine(Tasks, newId + ".orden.txt");
            File.WriteAllText(file, instructions, new UTF8Encoding(false));
            // The PowerShell process is not awaited. A null budget becomes 2.0, and 12.5 is
            // clamped to 10. The budget is formatted in the invariant culture, so it always uses a
            // dot.
            using var _ = Process.Start(new ProcessStartInfo("powershell.exe")
            {
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(_root!, "scripts", "kira-dev", "Invoke-DevTask.ps1")}\" -Id {newId} -InstructionsFile \"{file}\" -BudgetUsd {Math.Clamp(budget ?? 2.0, 0.1, 10).ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = _root,
            });
            // The reply comes before any work is done; progress appears later through status.json.
            return Json(new { status = "received", task = newId, state = "recibido",
                say = "Development task started on an isolated copy. It is not done until its state is completed; the real project changes only if the owner applies the patch afterwards." });
        }
        if (action == "stop")
        {
            // The task only needs an existing folder; its current state is not checked.
            if (id == null || !Directory.Exists(Path.Combine(Tasks, id)))
                return Json(new { status = "not-found", say = "No development task with that id." });
            // The marker file is the only signal sent, and nothing here waits for the task to end.
            File.WriteAllText(Path.Combine(Tasks, id, "STOP"), DateTime.Now.ToString("o"));
            return Json(new { status = "stop-requested", task = id,
                say = "Stop requested: the task ends within a few seconds as cancelled. Ask for its state to confirm." });
        }
        // Newest first by folder creation time, at most five; with an id, only that task.
        var tasks = List().Where(t => id == null || t.id == id).Take(5).ToList();
        return new JsonObject
        {
            ["status"] = "ok",
            ["tasks"] = new JsonArray(tasks.Select(t => (JsonNode)t.status).ToArray()),
            ["say"] = "States: received, running, completed (compiled and tested in the copy; the owner may apply it), failed (say why), cancelled. Say done only when completed.",
        }.ToJsonString();
    }

    string Order(string id)
    {
        // A missing file or folder yields "".
        try { return File.ReadAllText(Path.Combine(Tasks, id, "orden.txt")); }
        catch (IOException) { return ""; }
    }

    IEnumerable<(string id, string state, JsonObject status)> List()
    {
        if (!Directory.Exists(Tasks)) yield break;
        // Folders whose status.json is unreadable or not a JSON object are skipped.
        foreach (var dir in new DirectoryInfo(Tasks).GetDirectories().OrderByDescending(d => d.CreationTimeUtc))
        {
            JsonObject? s = null;
            try { s = JsonNode.Parse(File.ReadAllText(Path.Combine(dir.FullName, "status.json"))) as JsonObject; }
            catch (Exception e) when (e is IOException or JsonException) { }
            if (s == null) continue;
            var status = new JsonObject { ["task"] = dir.Name };
            // DeepClone is needed because a JsonNode can belong to only one parent.
            status["state"] = s["state"]?.DeepClone();
            status["steps"] = s["steps"]?.DeepClone();
            status["changed_files"] = s["changed_files"]?.DeepClone();
            status["build_ok"] = s["build_ok"]?.DeepClone();
            status["tests"] = s["tests"]?.DeepClone();
            status["error"] = s["error"]?.DeepClone();
            status["cost_usd"] = s["cost_usd"]?.DeepClone();
            // Keeps at most the first 600 characters; a missing or non-string summary becomes
            // null.
            status["agent_summary"] = (s["agent_summary"] as JsonValue)?.TryGetValue<string>(out var sm) == true ? sm[..Math.Min(600, sm!.Length)] : null;
            // A missing state becomes "", which never counts as active.
            yield return (dir.Name, s["state"]?.GetValue<string>() ?? "", status);
        }
    }

    static string Json(object o) => JsonSerializer.Serialize(o);
}
