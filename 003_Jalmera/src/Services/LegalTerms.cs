/*
 * Holds the service terms and a draft privacy notice as fixed Spanish text. Both are built at type
 * initialization by interpolating the version, operator, contact and date constants into verbatim
 * strings and passing the result through Normalize. Sha256 is then derived from the normalized
 * terms text alone, as lower-case hex of its UTF-8 bytes. Static readonly fields initialize in
 * declaration order, so Text must stay above Sha256; otherwise Text would still be null when
 * hashed and the type initializer would throw. Any change to Text or to the constants it embeds
 * yields a different Sha256.
 */
using System.Text;

namespace Jalmera.Services;

/// <summary>The accepted legal version and text of the service terms, plus
/// the draft privacy policy.</summary>
public static class LegalTerms
{
    /// <summary>
    /// Printed in the heading of Text, so bumping it changes the terms text and therefore Sha256.
    /// As a const it is copied into compiled callers in other assemblies, which see a new value
    /// only after they are recompiled.
    /// </summary>
    public const string Version = "2026-11-05.3";
    /// <summary>
    /// Embedded in both Text and PrivacyDraft, as are Address and Contact. Editing any of the three
    /// changes Sha256 as well as the draft.
    /// </summary>
    public const string Operator = "Taller Ejemplo LLC";
    public const string Address = "100 Calle Ejemplo, Ciudad Ejemplo, Estados Unidos";
    /// <summary>
    /// Used once in Text and twice in PrivacyDraft, at its heading and in the rights section, so a
    /// single edit here updates every mention.
    /// </summary>
    public const string Contact = "soporte@servicio.example";
    /// <summary>
    /// Shown in the headings of both texts; unlike PrivacyVersion it is interpolated, so changing
    /// it alters Sha256.
    /// </summary>
    public const string Date = "5 de noviembre de 2026";
    /// <summary>
    /// Not interpolated into Text or PrivacyDraft in this class, so changing it leaves both strings
    /// and Sha256 unchanged.
    /// </summary>
    public const string PrivacyVersion = "borrador 2026-11-05";
    /// <summary>
    /// Verbatim literals keep the line endings of the source file, so the same text could hash
    /// differently depending on how the file was saved. Converting CRLF to LF first makes Sha256
    /// depend only on content, and Trim drops leading and trailing whitespace. For example,
    /// "\r\nA\r\nB " becomes "A\nB"; a lone \r is left as is.
    /// </summary>
    private static string Normalize(string s) => s.Replace("\r\n", "\n").Trim();

    /// <summary>
    /// This is the exact string hashed into Sha256. Every character between the first and last
    /// non-blank one counts, including the blank lines between clauses and the accented letters
    /// (two UTF-8 bytes each), so reflowing a paragraph or fixing a typo produces a new hash.
    /// Literal quotes must be doubled under $@, and any literal brace would also need doubling
    /// because the string is interpolated.
    /// </summary>
    public static readonly string Text = Normalize(
$@"Términos del servicio KIRA para talleres
Versión {Version} · {Date} · BORRADOR

Operador del servicio: {Operator}. Domicilio: {Address}.
Contacto de soporte, cuenta, cobros y privacidad: {Contact}

1. Finalidad y límites. KIRA ofrece asistencia técnica mediante inteligencia artificial. Sus respuestas pueden contener errores, omisiones o información desactualizada. No sustituyen la inspección del vehículo, las mediciones ni la documentación oficial del fabricante. No se garantiza un diagnóstico o reparación específicos.

2. Verificación y seguridad. El técnico debe verificar la identificación del vehículo, motor, módulo, conector, orientación y numeración de pines antes de intervenir. Las reparaciones, pruebas y programaciones deben realizarlas personas capacitadas, con autorización y siguiendo las medidas de seguridad correspondientes. Una respuesta de KIRA no constituye autorización para ejecutar una operación.

3. Uso permitido. Queda prohibido utilizar el servicio para actividades ilegales, manipular fraudulentamente odómetros, eludir licencias o accesos, o desactivar sistemas de seguridad o emisiones en contravención de la normativa aplicable.

4. Cuenta y acceso. El usuario debe proporcionar datos correctos, estar autorizado para representar al taller y proteger sus credenciales y códigos de acceso. Debe comunicar cualquier uso no autorizado mediante el contacto de soporte publicado en la aplicación.

5. Suscripción. El plan mensual mostrado actualmente es de USD $39.99 con renovación automática. Antes de contratar se mostrarán el importe, los impuestos aplicables, la periodicidad y las condiciones de cancelación. Los pagos se procesan mediante Stripe. El acceso de pago se habilita tras confirmar la suscripción.

6. Cancelación y reembolsos. El usuario podrá cancelar mediante la opción indicada en «Mi suscripción». La fecha efectiva y la duración del acceso restante se mostrarán antes de confirmar. La política de reembolsos deberá publicarse expresamente y respetar los derechos legales aplicables. Desinstalar Jalmera no equivale a cancelar la suscripción.

7. Voz, fotos, capturas y archivos. El usuario debe tener autorización para enviar esos contenidos y obtener los consentimientos necesarios de las personas involucradas. La aplicación debe informar si graba, transcribe, almacena o transmite contenido y con qué finalidad. Los permisos del dispositivo no sustituyen los consentimientos legales que correspondan.

8. Privacidad. El tratamiento de información se explicará en una Política de Privacidad independiente: datos recogidos, finalidades, proveedores, conservación, eliminación y contacto para ejercer derechos. Estos términos no conceden autorización ilimitada para publicar contenidos del taller o utilizarlos para entrenamiento de modelos.

9. Propiedad intelectual. Los contenidos aportados por el usuario conservan los derechos de sus titulares. El usuario concede únicamente los permisos necesarios para prestar el servicio según la Política de Privacidad. Las marcas y documentos de fabricantes pertenecen a sus respectivos titulares; su aparición no implica afiliación ni respaldo.

10. Disponibilidad y responsabilidad. El servicio puede experimentar interrupciones o depender de proveedores externos. En la medida permitida por la ley, se excluye responsabilidad por daños indirectos y lucro cesante derivados de su uso. Ninguna cláusula excluye responsabilidades que legalmente no puedan excluirse ni elimina derechos irrenunciables del usuario.

11. Cambios. Los cambios materiales se comunicarán antes de entrar en vigor. Cuando corresponda, se solicitará una nueva aceptación. No se aplicarán retroactivamente cambios de precio ni nuevas autorizaciones de datos.");

    /// <summary>
    /// Built the same way as Text but never hashed here, so edits to the draft leave Sha256
    /// untouched. Its bullet lines and the blank lines between section titles survive Normalize
    /// unchanged.
    /// </summary>
    public static readonly string PrivacyDraft = Normalize(
$@"Política de Privacidad de KIRA y Jalmera · BORRADOR ({Date})
Responsable: {Operator}. Domicilio: {Address}. Contacto: {Contact}

Qué datos se tratan y para qué
• Cuenta: correo, nombre del taller e idioma, para crear la cuenta, entrar (contraseña o código por correo) y gestionar el acceso. Se guardan en KIRA (Supabase).
• Cobro: KIRA envía a Stripe el correo, el nombre del taller y sus identificadores internos para la suscripción. Los datos de la tarjeta los recoge Stripe; Jalmera y KIRA no los ven ni los guardan. KIRA guarda el estado de la suscripción, los períodos pagados, las facturas (número y estado) y la versión de los términos aceptados con su fecha.
• Correo de acceso: los códigos se envían por correo electrónico mediante un servicio de envío (hoy, Gmail).
• Voz: mientras hablas con Jalmera, el micrófono se capta y el audio se envía a OpenAI para transcribirlo y responder. Jalmera no guarda el audio en el disco. La transcripción de lo que dices y la respuesta de Jalmera sí se guardan en el caso y se sincronizan con KIRA.
• Fotos, capturas de pantalla y archivos de imagen: se guardan en la carpeta del caso en esta computadora y se suben al almacenamiento de KIRA de tu taller. Cuando Jalmera las usa para responder, se envían a OpenAI. Las capturas de pantalla se toman cuando las pides o cuando aceptas la petición de Jalmera.
• Casos: descripción, notas, kilometraje y datos del vehículo (VIN, placa, marca, modelo, año y motor) se guardan en la computadora y se sincronizan con KIRA para tu taller. También se guardan en KIRA las consultas técnicas (pregunta, documentos usados y respuesta) y la memoria del taller.
• Búsqueda en internet: cuando la biblioteca no tiene la respuesta, Jalmera envía a OpenAI una búsqueda corta de la que quita el VIN, la placa, el nombre del taller, el correo, teléfonos y nombres de clientes. No envía el caso ni las imágenes. Las respuestas se guardan en la computadora 30 días.
• Celular (LocalSend): Jalmera recibe fotos del celular en la red local del taller.
• Actualizaciones: Jalmera consulta y descarga las versiones nuevas desde el almacenamiento de KIRA sin enviar datos de la cuenta.
• Diagnóstico local: Jalmera guarda en la computadora registros técnicos (tiempos, resultados y consumo), sin el texto de las conversaciones ni el audio.

Proveedores
Supabase (base de datos, cuentas y almacenamiento de KIRA), OpenAI (voz, transcripción, respuestas, imágenes y búsqueda), Stripe (pagos) y el servicio de correo (hoy, Gmail).

Publicación y entrenamiento
Las fotos y casos de tu taller no se publican para otros talleres. En las llamadas de texto Jalmera pide a OpenAI que no guarde las respuestas; KIRA no tiene ninguna función que use tus contenidos para entrenar modelos. Las fotos de la biblioteca técnica de KIRA vienen de fuentes públicas con licencia, no de los talleres.

Conservación y eliminación · PENDIENTE
Hoy no hay borrado automático de casos, fotos ni conversaciones, ni una opción para eliminar la cuenta desde Jalmera. Quitar una foto en Jalmera la marca como quitada, pero no la borra de la computadora ni de KIRA. Cerrar la sesión no borra los datos de la computadora. Los plazos de conservación y el procedimiento de eliminación están pendientes de definir.

Tus derechos y contacto
Para pedir acceso, rectificación, eliminación u oposición, escribe a {Contact} desde el correo de tu cuenta. Los plazos de respuesta están pendientes de definir. Cada caso se puede exportar en un archivo ZIP desde Jalmera.");

    /// <summary>Lower-case hex SHA-256 of the terms text.</summary>
    public static readonly string Sha256 = Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Text)));
}
