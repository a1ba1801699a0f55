/*
 * Exposes the integer 5 as a const, so referencing assemblies compile the value in.
 */
namespace Jalmera.Voice;

public static class VoiceProtocolVersion
{
    public const int Current = 5;
}
