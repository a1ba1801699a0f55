using System.Text.Json;

namespace Jalmera.Services;

/// <summary>Identidad de despliegue: qué Kira habla y qué interfaz muestra.</summary>
public sealed partial record Deployment(string Edition, string Voice, string DataFolder = "Jalmera")
{
    public const string FileName = "deployment.json";
    /// <summary>
    /// Read once from the application folder on first use and shared afterwards.
    /// </summary>
    public static Deployment Current { get; } = Load(AppContext.BaseDirectory);
    public bool Workshop => Edition == "taller";
    public bool Relay => Voice == "kira-relay";

    /// <summary>
    /// Reads deployment.json (camelCase keys) from the folder; a missing or unreadable file throws.
    /// </summary>
    public static Deployment Load(string folder) =>
        JsonSerializer.Deserialize<Deployment>(File.ReadAllBytes(Path.Combine(folder, FileName)),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException(FileName);
}
