/*
 * Holds the current interface language, which is always "en" or "es", and turns text pairs and
 * failures into sentences in that language. Set normalises the requested code and then raises
 * Changed so listeners can rebuild their text. T, Pair, Error and ServiceError all read Code at
 * call time, so a string built before a switch keeps the old language until its owner rebuilds it.
 * Error treats an ordinary exception's Message as a short key that selects a fixed sentence, while
 * voice-service failures go to ServiceError, which assembles stage, reason, HTTP status and
 * provider code into one line.
 */
using Jalmera.Voice;

namespace Jalmera.Presentation;

/// <summary>
/// Language selection and diagnostic rendering. Keys and provider payloads are
/// never read or logged here.
/// </summary>
public static class Language
{
    /// <summary>
    /// Starts as Spanish, and only Set writes it.
    /// </summary>
    public static string Code { get; private set; } = "es";
    /// <summary>
    /// Raised on every Set, even when the code does not change, so handlers should be cheap to run
    /// twice.
    /// </summary>
    public static event Action? Changed;

    public static void Set(string code)
    {
        // Any value other than exactly "en" selects Spanish, including "EN", "en-US", an empty
        // string or null.
        Code = code == "en" ? "en" : "es";
        // Raised only after Code is updated, so a handler that calls T already gets the new
        // language.
        Changed?.Invoke();
    }

    /// <summary>
    /// Spanish is the first argument and the default: T("Cerrar", "Close") returns "Close" only
    /// while Code is "en".
    /// </summary>
    public static string T(string spanish, string english) => Code == "en" ? english : spanish;

    /// <summary>
    /// A translatable map entry may carry both languages in one value
    /// separated by '|', so a value taken from the map reads in the chosen
    /// language without needing a second map.
    /// </summary>
    public static string Pair(string value)
    {
        // Splitting into at most two parts cuts only at the first '|', so any later '|' stays in
        // the English half: "Hola|Hello|x" gives "Hola" and "Hello|x".
        var parts = value.Split('|', 2);
        // A value without '|' is returned unchanged in either language, and "|Hello" yields an
        // empty Spanish text.
        return parts.Length == 2 ? T(parts[0], parts[1]) : value;
    }

    public static string Error(Exception error)
    {
        // Voice service failures are checked first, so their Message is never matched against the
        // keys below.
        if (error is VoiceServiceException failure)
            return ServiceError(failure.Failure);
        // Message is compared as an exact key, and several keys share one sentence through "or".
        // Anything unrecognised gets the generic sentence with only the exception's type name
        // appended, never its message, for example "The operation could not be completed
        // (IOException).".
        var message = error.Message switch
        {
            "key-missing" => T(
                "No se encontró la clave protegida de Jalmera. No se creó ni reemplazó ninguna clave.",
                "Jalmera's protected key was not found. No key was created or replaced."
            ),
            "key-unreadable" or "key-format" => T(
                "No se pudo leer la clave protegida con este usuario de Windows. El archivo se conserva.",
                "The protected key could not be read for this Windows user. Its file is preserved."
            ),
            "backend-missing" => T("Falta el ejecutable del backend junto a Jalmera.", "The companion backend executable is missing."),
            "backend-address" or "backend-start" => T(
                "No se pudo iniciar el backend local. Comprueba su instalación y el puerto local 59421.",
                "The local backend could not start. Check its installation and local port 59421."
            ),
            "backend-port" => T(
                "Otro programa ocupa el puerto local 59421 y Jalmera no lo cierra. Ciérralo y vuelve a intentar.",
                "Another program is using local port 59421 and Jalmera does not close it. Close it and try again."
            ),
            "backend-busy" => T(
                "El backend tiene una sesión activa; su configuración no se reemplazó durante la asistencia.",
                "The backend has an active session; its configuration was not replaced during assistance."
            ),
            "voice-aec" => T(
                "No se pudo abrir la escucha con cancelación de eco. Revisa el micrófono, la salida de sonido y los permisos de Windows.",
                "Listening with echo cancellation could not start. Check the microphone, audio output and Windows permissions."
            ),
            "visual-size" => T(
                "La captura supera el límite de envío. No se envió; selecciona otra pantalla.",
                "The screenshot exceeds the upload limit. It was not sent; select another screen."
            ),
            "description-required" => T("Escribe una descripción del caso.", "Enter a case description."),
            "image-format" => T(
                "Formato no compatible. Usa PNG, JPEG, BMP, GIF o TIFF.",
                "Unsupported format. Use PNG, JPEG, BMP, GIF or TIFF."
            ),
            "image-size" or "image-dimensions" => T(
                "La imagen supera el límite de 25 MB o 50 megapíxeles.",
                "The image exceeds 25 MB or 50 megapixels."
            ),
            "save-outside-data" => T(
                "Elige una ubicación fuera de los datos internos de Jalmera para conservar los originales.",
                "Choose a location outside Jalmera's internal data to preserve originals."
            ),
            "save-original" => T(
                "No se puede sobrescribir una foto original. Elige un nombre nuevo.",
                "An original photo cannot be overwritten. Choose a new filename."
            ),
            "case-required" => T("Selecciona un caso antes de continuar.", "Select a case before continuing."),
            "case-changed" => T(
                "El caso cambió. Selecciona las fotos de nuevo para el caso actual.",
                "The case changed. Select the photos again for the current case."
            ),
            "photo-case" => T(
                "Esta foto pertenece a otro caso. Selecciona una del caso actual.",
                "This photo belongs to another case. Select one from the current case."
            ),
            "photo-missing" or "photo-changed" => T(
                "La foto fue retirada o cambió. Revísala y vuelve a seleccionarla antes de hablar.",
                "The photo was removed or changed. Review and select it again before speaking."
            ),
            "display-changed" => T(
                "La pantalla cambió. Selecciónala y autoriza la captura de nuevo.",
                "The display changed. Select it and authorize capture again."
            ),
            "asset-path" or "case-invalid" => T(
                "Datos de caso no válidos. Se ha detenido la operación.",
                "Invalid case data. The operation was stopped."
            ),
            "voice-unconfigured" => T(
                "El backend de voz no está habilitado. No se ha abierto el micrófono.",
                "The voice backend is not enabled. The microphone has not been opened."
            ),
            "kira-session-required" => T(
                "La voz necesita una sesión de KIRA y este equipo no la tiene activa. Abre Mi cuenta e inicia sesión con el correo y la contraseña del taller; si ya la iniciaste, comprueba la conexión a internet.",
                "Voice needs a KIRA session and this computer does not have an active one. Open My account and sign in with the workshop's email and password; if you already did, check the internet connection."
            ),
            "voice-backend-update" => T(
                "La versión del backend no coincide con Jalmera. Reintenta la conexión automática.",
                "The backend version does not match Jalmera. Retry the automatic connection."
            ),
            "voice-cancel" => T(
                "El audio se detuvo, pero no se confirmó la cancelación del backend. Comprueba su conexión antes de continuar.",
                "Audio stopped, but backend cancellation was not confirmed. Check its connection before continuing."
            ),
            "voice-no-speech" => T("No se detectó voz. Vuelve a pulsar Hablar.", "No speech detected. Press Talk again."),
            "voice-device" => T(
                "El dispositivo de audio no está disponible. Comprueba los dispositivos y permisos de Windows.",
                "The audio device is unavailable. Check devices and Windows permissions."
            ),
            "voice-protocol" => T("Respuesta de voz no válida. La sesión se detuvo.", "Invalid voice response. The session was stopped."),
            "voice-realtime-closed" => T(
                "La conexión de voz directa con OpenAI se cerró. No se cambió a texto; pulsa Hablar para abrir otra sesión.",
                "The direct voice connection with OpenAI closed. Jalmera did not switch to text; press Talk to open another session."
            ),
            "voice-stream-incomplete" => T(
                "La transmisión de audio terminó incompleta. Se detuvo la reproducción sin repetir la solicitud.",
                "The audio stream ended before completion. Playback stopped without repeating the request."
            ),
            _ => T("No se pudo completar la operación", "The operation could not be completed") + " (" + error.GetType().Name + ").",
        };
        return message;
    }

    /// <summary>
    /// Builds "stage: reason", then adds the HTTP status and the provider's code only when each is
    /// present.
    /// </summary>
    static string ServiceError(VoiceFailure failure)
    {
        // An unlisted or missing stage is shown as a provider connection problem.
        var stage = failure.Stage switch
        {
            "transcription" => T("Transcripción", "Transcription"),
            "response" => T("Respuesta", "Response"),
            "speech" => T("Síntesis de voz", "Speech synthesis"),
            "backend" => T("Backend local", "Local backend"),
            "realtime" => T("Voz directa", "Direct voice"),
            _ => T("Conexión con el proveedor", "Provider connection"),
        };
        // A missing status, or one other than 401, 403, 410 or 429, falls back to the generic
        // reason.
        var reason = failure.ProviderStatus switch
        {
            401 => T(
                "el proveedor rechazó la autenticación; la clave guardada se conserva",
                "the provider rejected authentication; the saved key is preserved"
            ),
            403 => T(
                "el proveedor denegó el acceso; revisa los permisos de la clave existente",
                "the provider denied access; review the existing key's permissions"
            ),
            429 => T("el proveedor indicó un límite de uso o cuota", "the provider reported a usage or quota limit"),
            410 => T("la sesión terminó; pulsa Hablar para iniciar otra", "the session ended; press Talk to start another"),
            _ => T("no se pudo completar la solicitud", "the request could not be completed"),
        };
        // Stage "speech" with status 429 and code "rate" gives, in English, "Speech synthesis: the
        // provider reported a usage or quota limit (HTTP 429) [rate].". With neither status nor
        // code present it ends right after the reason.
        return $"{stage}: {reason}{(failure.ProviderStatus is { } status ? $" (HTTP {status})" : "")}{(failure.Code is null ? "" : $" [{failure.Code}]")}.";
    }
}
