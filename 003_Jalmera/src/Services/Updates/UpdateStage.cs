/*
 * Finer-grained update stages, running from Unavailable through download and install to Failed.
 */
namespace Jalmera.Services.Updates;

public enum UpdateStage
{
    Unavailable,
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Ready,
    Installing,
    Failed
}
