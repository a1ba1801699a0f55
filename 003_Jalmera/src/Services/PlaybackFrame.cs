namespace Jalmera.Services;

/// <summary>Estado de la reproducción: si suena, las muestras emitidas,
/// la revisión, los búferes pendientes y la posición.</summary>
public sealed record PlaybackFrame(bool IsPlaying,
    IReadOnlyList<float> Samples, long Revision = 0,
    int? PendingBuffers = null, long? PositionMilliseconds = null);
