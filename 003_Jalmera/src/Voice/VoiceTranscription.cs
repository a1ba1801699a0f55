/*
 * Two constants: a transcription prompt and a protocol version.
 */
using System.Text.Json.Serialization;

namespace Jalmera.Voice;

public static class TranscriptionVocabulary
{
    /// <summary>
    /// The prompt is in Spanish, names shop terms, and sets how fault codes, readings and campaign
    /// numbers are to be written.
    /// </summary>
    public const string Prompt = "Conversación de taller de camiones con Jalmera, en español o inglés. Vocabulario: Jalmera, ECM, ECU, módulo, Cat ET, INSITE, DiagnosticLink, DDDL, JPRO, ServiceMaxx, DAVIE, Tech Tool, ServiceRanger, J1939, SPN, FMI, CID, MID, PID, arnés, conector, terminal, pin, cavidad, voltios, ohmios, multímetro, check engine, campaña de seguridad, recall, NHTSA. Los códigos de falla se escriben con guion entre código y subcódigo. Las lecturas se escriben con cifras. Las campañas NHTSA se escriben juntas, sin espacios.";
}

public static class VoiceProtocolVersion
{
    /// <summary>
    /// As a const, this value is copied into any assembly that reads it when that assembly is
    /// compiled.
    /// </summary>
    public const int Current = 5;
}
