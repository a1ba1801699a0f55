namespace Jalmera.Platform;

/// <summary>
/// A Jalmera window that shows Jalmera the same view the technician has: while VisibleToJalmeraNow
/// holds, a capture of the screen for Jalmera keeps it in the picture, where Jalmera's other windows
/// are left out.
/// </summary>
public interface IVisibleToJalmera
{
    bool VisibleToJalmeraNow { get; }
}
