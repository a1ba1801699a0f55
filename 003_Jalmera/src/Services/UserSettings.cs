/*
 * Mutable bag of user preferences whose initializers supply the defaults used when nothing else
 * sets them. The nullable members (bar position, last case, panel bounds) start empty, meaning no
 * stored value.
 */
namespace Jalmera.Services;

public sealed class UserSettings
{
    public string Language { get; set; } = "es";
    public bool Vertical { get; set; }
    public double ExpandedWidth { get; set; } = 840;
    /// <summary>
    /// Both stay null until a position is stored, and each can be set without the other.
    /// </summary>
    public int? BarX { get; set; }
    public int? BarY { get; set; }
    public double BarScale { get; set; } = 0.75;
    public bool BarScaleChosen { get; set; }
    public double VerticalWidth { get; set; } = 170;
    public Guid? LastCase { get; set; }
    public string BackendUrl { get; set; } = "http://127.0.0.1:59421/";
    public int InputDevice { get; set; } = -1;
    public int OutputDevice { get; set; } = -1;
    /// <summary>
    /// Milliseconds, so the default of 2500 is 2.5 seconds.
    /// </summary>
    public int SilenceMilliseconds { get; set; } = 2500;
    public bool ManualFinish { get; set; }
    public string VoiceMode { get; set; } = "direct";
    public double OutputVolume { get; set; } = 1.0;
    public bool SpeakerBargeIn { get; set; } = true;
    public bool VoiceBargeIn { get; set; }
    public bool TechnicalReasoning { get; set; } = true;
    public bool WebSearch { get; set; } = true;
    public int[]? TechnicalPanelBounds { get; set; }
    public bool TechnicalPanelTopmost { get; set; }
}
