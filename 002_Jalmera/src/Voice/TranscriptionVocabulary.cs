/*
 * Holds one fixed Spanish-language text that describes a truck-shop conversation in Spanish or
 * English and lists diagnostic and wiring terms.
 */
namespace Jalmera.Voice;

public static class TranscriptionVocabulary
{
    /// <summary>
    /// The closing sentences set spelling rules: fault codes hyphenated between code and subcode,
    /// readings as digits, campaign numbers unspaced.
    /// </summary>
    public const string Prompt = """
Conversación de taller de camiones con Jalmera, en español o inglés. Vocabulario: Jalmera, ECM, ECU, módulo, Cat ET, INSITE, DiagnosticLink, DDDL, JPRO, ServiceMaxx, DAVIE, Tech Tool, ServiceRanger, J1939, SPN, FMI, CID, MID, PID, arnés, conector, terminal, pin, cavidad, voltios, ohmios, multímetro, check engine, campaña de seguridad, recall, NHTSA. Los códigos de falla se escriben con guion entre código y subcódigo. Las lecturas se escriben con cifras. Las campañas NHTSA se escriben juntas, sin espacios.
""";
}
