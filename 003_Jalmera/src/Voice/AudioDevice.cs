namespace Jalmera.Voice;

/// <summary>A selectable microphone or speaker.</summary>
public sealed record AudioDevice(int Id, string Name)
{
    /// <summary>Shows the operating-system device name in a ComboBox.</summary>
    public override string ToString() => Name;
}
