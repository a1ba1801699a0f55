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
}
