/*
 * Declares the function tools offered to the model as anonymous objects shaped like JSON Schema,
 * in three arrays: Tools for viewing and cropping the technical panel, PhotoTools for case photos,
 * and ActionTools for marking, tracing, zooming, reading structure, recording teachings, locating
 * cavities and clearing marks. PhotoNames and ActionNames hold the same function names as
 * PhotoTools and ActionTools. Region supplies the pixel-coordinate schema shared by several tools,
 * and CropPixels is written into one description. ImageContent and Failure handle results: a
 * result becomes a text caption followed by a base64 data URL image, and a failure carries its
 * status and message as JSON.
 */
using System.Text.Json;

namespace Jalmera.Voice;

/// <summary>JSON schemas of the panel-vision tools exposed to the model.</summary>
public static class PanelVision
{
    /// <summary>Size of the view image and of a crop, in pixels.</summary>
    public const int ViewPixels = 1600;
    /// <summary>
    /// Both sizes are 1600. CropPixels is also concatenated into the view_case_photo description,
    /// so the model is told that photos open at up to 1600 px. That text is built once, when the
    /// static arrays are initialised, so changing the constant changes what the model reads.
    /// </summary>
    public const int CropPixels = 1600;

    /// <summary>Largest encoded image a tool result can carry.</summary>
    public const int MaxBytes = 2_000_000;

    /// <summary>
    /// Builds the schema fragment for one coordinate or size: an integer with minimum 0 whose
    /// description is the argument plus a fixed suffix. For example, Region("left") gives the
    /// description "left, in pixels of the view image". A new object is made for each call. With
    /// minimum 0, a width or height of 0 passes the schema. view_technical_panel_crop does not use
    /// Region and declares its own fields, requiring a width and height of at least 8.
    /// </summary>
    private static object Region(string what) => new
    {
        type = "integer",
        minimum = 0,
        description = what + ", in pixels of the view image",
    };

    /// <summary>The image of a tool result as input parts of the model: the status and the document
    /// anchors (a caption) followed by the image.</summary>
    public static List<object> ImageContent(PanelVisionResult result)
    {
        // The caption part comes before the image part and joins Status and Json. For Status "ok"
        // and Json {"page":3}, the text is: Technical panel image (ok): {"page":3}. The image part
        // is a data URL built from MediaType and the base64 of Image, in the form
        // data:image/png;base64,... Convert.ToBase64String throws ArgumentNullException for a null
        // array, so the result passed here must carry image bytes.
        List<object> parts =
        [
            new { type = "input_text", text = "Technical panel image (" + result.Status + "): " + result.Json },
            new { type = "input_image", image_url = "data:" + result.MediaType + ";base64," + Convert.ToBase64String(result.Image) },
        ];
        // A new list is built on each call, so the caller may append to it or reorder it without
        // affecting later results.
        return parts;
    }

    /// <summary>
    /// Builds an error result. The status is kept on the result and is also serialized together
    /// with the message. For example, Failure("not_found", "No page") yields the Json
    /// {"status":"not_found","message":"No page"}. The JSON keys come from the parameter names,
    /// because System.Text.Json keeps anonymous property names unchanged by default.
    /// </summary>
    public static PanelVisionResult Failure(string status, string message)
    {
        return new PanelVisionResult(status, JsonSerializer.Serialize(new { status, message }), null, "image/png");
    }

    /// <summary>
    /// Two tools let the model see the panel. view_technical_panel takes no arguments. The crop
    /// tool needs a view_id plus x and y (at least 0) and width and height (at least 8), all listed
    /// in required. An empty properties object with additionalProperties false accepts only an
    /// empty arguments object. Everywhere else, additionalProperties false means the schema allows
    /// no field beyond those listed.
    /// </summary>
    public static readonly object[] Tools =
    [
        new
        {
            // Each entry is flat, with type, name, description and parameters side by side.
            // Anonymous property names become JSON keys unchanged, so the C# spelling is the
            // spelling the model receives. The description is the only usage guidance this class
            // gives the model for the tool. Behaviour it promises, such as answering only from the
            // image, is stated in the text and not enforced by anything here.
            type = "function",
            name = "view_technical_panel",
            description = "See exactly what Jalmera's technical panel is showing: the original manual, wiring diagram or pinout page from the KIRA library, or the case photo, rendered directly (it is not a desktop screenshot, so other windows never appear). Call it whenever the user refers to what is on the panel or asks you to look at, read, locate or identify something in the document shown. The result gives the document, page and source, and the image follows. Answer only from what the image shows; never invent locations, pin numbers, wire colors or connections, and say when something is not legible or not on the page. Finding or identifying something on the page never requires the truck's VIN, year, engine or emissions level: do not ask for them for that.",
            parameters = new { type = "object", properties = new { }, additionalProperties = false },
        },
        new
        {
            type = "function",
            name = "view_technical_panel_crop",
            description = "Request a sharper, high-resolution region of the SAME panel view (view_id from view_technical_panel) to read small labels, pins or values. Coordinates are integer pixels of that view image, origin top-left. Never invent a view_id.",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    view_id = new { type = "string" },
                    x = new { type = "integer", minimum = 0 },
                    y = new { type = "integer", minimum = 0 },
                    width = new { type = "integer", minimum = 8 },
                    height = new { type = "integer", minimum = 8 },
                },
                required = new[] { "view_id", "x", "y", "width", "height" },
                additionalProperties = false,
            },
        },
    ];

    /// <summary>Names Jalmera executes for the discussed case's photographs.</summary>
    public static readonly string[] PhotoNames = ["list_case_photos", "view_case_photo"];

    /// <summary>
    /// These are the two case-photo tools. list_case_photos takes no arguments, and view_case_photo
    /// requires a single photo_id string. Their names match the two entries of PhotoNames. The
    /// view_case_photo description sends the model on to view_technical_panel_crop and
    /// annotate_technical_panel, which are declared in Tools and ActionTools.
    /// </summary>
    public static readonly object[] PhotoTools =
    [
        new
        {
            // The description is the only place that states what the listing contains and that it
            // is ordered newest first. No output schema is declared. The photo_id it mentions is
            // the value that view_case_photo requires.
            type = "function",
            name = "list_case_photos",
            description = "List the photos and screenshots the technician added to this case (newest first): photo_id, file name, kind (photo or screenshot), when it was received and whether the panel shows it now. Call it when the technician refers to a photo they sent («the photo», «this connector», «the label») or before saying you cannot see one.",
            parameters = new { type = "object", properties = new { }, additionalProperties = false },
        },
        new
        {
            type = "function",
            name = "view_case_photo",
            description = "Open one case photo on Jalmera's technical panel and see it (original file, up to "
                + CropPixels + " px; the image follows). Then use view_technical_panel_crop with the returned "
                + "view_id to read small text, and annotate_technical_panel to mark on it. For a real connector, read its shape, "
                + "latch, keying ribs, molded cavity designations and whether it shows the wire side or the "
                + "mating face; relate it to the applicable document. Never take a pin or cavity from a wire "
                + "colour or a resemblance: if the photo does not show what decides it, ask for that one view.",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    photo_id = new { type = "string", description = "photo_id from list_case_photos" },
                },
                required = new[] { "photo_id" },
                additionalProperties = false,
            },
        },
    ];

    /// <summary>Names Jalmera executes against the technical panel (drawing marks on the page shown).</summary>
    public static readonly string[] ActionNames =
        ["annotate_technical_panel", "trace_technical_panel", "zoom_technical_panel", "clear_technical_panel_marks", "read_diagram_structure", "record_teaching", "locate_connector_cavity"];

    /// <summary>
    /// These seven action tools have exactly the seven names in ActionNames, which lists them in a
    /// different order. The schema bounds the counts: annotate takes 1 to 8 marks, and
    /// locate_connector_cavity takes 2 to 16 references and 1 to 8 cavities. zoom_technical_panel
    /// reuses Region for its four fields. trace_technical_panel needs only view_id, start_evidence
    /// and label. In record_teaching, applies_when for kind rule and the 10 to 2000 character
    /// length of statement are stated only in description text; neither appears in required or as a
    /// length constraint.
    /// </summary>
    public static readonly object[] ActionTools =
    [
        new
        {
            // view_id and marks are required at the top level, while zoom and clear_previous are
            // optional booleans. Each mark requires kind, the four Region coordinates, label and
            // evidence; note, description and everywhere may be left out. @enum is the C# escape
            // for the keyword enum and is written to JSON as enum, limiting kind to box,
            // highlight, arrow or note. When everywhere is true, the description tells the model
            // to send the whole view as the region, because the region is then ignored.
            type = "function",
            name = "annotate_technical_panel",
            description = "Point things out on the page shown in the technical panel (after view_technical_panel): components, sensors, modules, connectors, pins. Use it when the user asks where something is ('enséñame dónde está', 'márcame el pin', 'no lo encuentro'). " +
                "Each mark needs its region in that view's pixels and `evidence`: the exact text printed INSIDE that region (for example '18-PIN CONNECTOR #2' or '2/1 MAIN BATTERY (+12V)'); a label printed on two lines is one evidence with both lines ('INJECTOR' above 'CYL#5' is 'INJECTOR CYL#5', 'INJ' above '5' is 'INJ 5'). Jalmera checks the evidence with OCR on the original, at the occurrence nearest the region, and draws only verified marks; for a rejected mark never claim the location — say it could not be confirmed and ask for what is missing. If the result says only the printed label is marked, say that its label is marked, not the whole component. " +
                "kind: 'box' for a component or connector, 'highlight' fitted to ONE printed row for a pin or cavity, 'arrow' when the user still cannot find it, 'note' to write only an explanation pointing at it. " +
                "Every mark is written on the page with its tag (for example 'Pin 32', 'OEM 33', 'VSS +', a connector name; by default the legend label) and an optional short note: Jalmera places the text beside the element when that spot is free, otherwise in the nearest free space with an arrow whose tip touches the element, never over printed text, lines or other labels. If the user says they still do not see it, mark again with an arrow and zoom closer, and explain how to recognise it on the drawing. " +
                "To mark a text wherever it is printed on the page ('márcame J1939', 'marca todas las ...'), or when you cannot find where it is printed, give one mark with everywhere = true, the region of the whole view and that text as evidence: Jalmera reads the whole original page and highlights every place it is printed. Say how many were marked; never say it is not on the page without trying this. " +
                "Never invent locations, pin numbers, wire colors or connections; a printed label alone does not prove an electrical connection.",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    view_id = new { type = "string" },
                    marks = new
                    {
                        type = "array",
                        minItems = 1,
                        maxItems = 8,
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                kind = new { type = "string", @enum = new[] { "box", "highlight", "arrow", "note" } },
                                x = Region("left"), y = Region("top"), width = Region("width"), height = Region("height"),
                                label = new { type = "string", description = "Short description for the legend, in the user's language" },
                                evidence = new { type = "string", description = "Exact text printed inside the region (both lines of a two-line label, separated by a space)" },
                                note = new { type = "string", description = "Short text written on the page for this mark, at most about 20 characters: what it is ('Pin 32', 'OEM 33', 'J1939 +', 'Sensor VSS')" },
                                description = new { type = "string", description = "Optional short explanation written under the tag, at most about 100 characters" },
                                everywhere = new { type = "boolean", description = "true: highlight every place on the page where the evidence is printed (the region is then ignored)" },
                            },
                            required = new[] { "kind", "x", "y", "width", "height", "label", "evidence" },
                            additionalProperties = false,
                        },
                    },
                    zoom = new { type = "boolean", description = "Enlarge the marked area (default true)" },
                    clear_previous = new { type = "boolean", description = "Remove earlier marks on this page first" },
                },
                required = new[] { "view_id", "marks" },
                additionalProperties = false,
            },
        },
        new
        {
            type = "function",
            name = "trace_technical_panel",
            description = "Follow a circuit on the diagram page shown in the technical panel ('sigue ese cable', '¿dónde va ese cable?', '¿a dónde llega la alimentación?'). Give ONLY start_evidence: the label printed exactly where the wire starts (for example '2/1 CPC BATTERY (+)'). Jalmera finds that label, follows the wire on the original's own lines (only splice dots connect; crossings, hops and joins without a dot are not followed; a wire entering the harness bundle stops there and continues by its designation), names every end from the text printed there and draws the route. Report exactly the terminals, crossings and stops it returns; never add, guess or extend connections, pins, colors or circuit numbers. If it stopped, say at which point and what is missing. Remind the user that continuity must be measured on the truck. When KIRA has analysed the page on the PDF's vector geometry the result says so (method) and every end carries pin_status and connector_status: state as fact only confirmed ones, say probable ones as 'according to this page', never state not_verified. Describe where a cavity sits in the connector only from a printed face view of that connector (say whether it is the wire side or the mating side, as printed; when the cavity's own number is not printed there, locate it with locate_connector_cavity from the numbers that are) or a photo of the real connector whose printed cavity numbers you can read; if the view is not printed, say that the view is the missing piece instead of guessing a mirror image.",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    view_id = new { type = "string" },
                    start_evidence = new { type = "string", description = "Exact label printed at the start of the wire" },
                    label = new { type = "string", description = "Short description for the legend, in the user's language" },
                },
                required = new[] { "view_id", "start_evidence", "label" },
                additionalProperties = false,
            },
        },
        new
        {
            type = "function",
            name = "zoom_technical_panel",
            description = "Enlarge a region of the page shown in the technical panel ('amplía esa parte', 'acércate'). Region in pixels of the view image.",
            parameters = new
            {
                type = "object",
                properties = new { view_id = new { type = "string" }, x = Region("left"), y = Region("top"), width = Region("width"), height = Region("height") },
                required = new[] { "view_id", "x", "y", "width", "height" },
                additionalProperties = false,
            },
        },
        new
        {
            type = "function",
            name = "read_diagram_structure",
            description = "Read the structure of the WHOLE diagram page shown (after view_technical_panel): connectors with the pins printed with them, pin-table rows, pin tables printed in columns (each row: function, wire, cavity, colour; cells the OCR could not read are listed as unread with their region, to read on a crop), legends, references to other pages and the sheet number, from Jalmera's OCR of the original at high resolution, with view coordinates. Call it once when a diagram or pinout is opened for a question about it; it is kept for this document version and page, so later questions reuse it. It also returns the workshop's teachings for this page (owner_teachings): approved corrections apply only to their document and version; a rule must be checked on this page before using it; technician_notes are what someone in the workshop taught, not verified (say who said it; give both versions if they conflict). It is an index, never a connection: read small text with view_technical_panel_crop and follow wires with trace_technical_panel.",
            parameters = new
            {
                type = "object",
                properties = new { view_id = new { type = "string" } },
                required = new[] { "view_id" },
                additionalProperties = false,
            },
        },
        new
        {
            type = "function",
            name = "record_teaching",
            description = "Record what the technician or the owner teaches or corrects about the page shown ('te enseño que…', 'eso está mal, es…', 'recuerda que en estos…', 'el A va al 35 y el B al 34'): call it instead of arguing that you cannot confirm it. " +
                "Their words of this conversation are attached by Jalmera. kind 'correction': specific to this document and page; 'rule': reusable, ONLY with " +
                "conditions saying where it applies (makes, models, engines, document_number, connector, applies_when) — ask if they did not say it, never generalise pin letters or connections to other variants. " +
                "printed_evidence: the exact text printed on the page it refers to (Jalmera checks it by OCR). If the page prints something different, put what the page prints in document_says and TELL the owner the discrepancy (or the technician who said it) with that quote: it is saved as disputed. " +
                "It is saved as the workshop's UNVERIFIED teaching: from then on it is recovered in this workshop's conversations (technician_notes) as what they said, not as manual data; the owner can approve it in owner mode. You may use it " +
                "as working information, saying it is their teaching and not yet checked on the page or the truck.",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    view_id = new { type = "string" },
                    kind = new { type = "string", @enum = new[] { "correction", "rule" } },
                    statement = new { type = "string", description = "The teaching, clear and self-contained, in the owner's language (10-2000 characters)" },
                    printed_evidence = new { type = "string", description = "Exact text printed on the page that the teaching is about" },
                    document_says = new { type = "string", description = "Only if the page prints something different: what it prints, quoted" },
                    applies_when = new
                    {
                        type = "object",
                        description = "Where a rule applies (required for kind rule)",
                        properties = new
                        {
                            makes = new { type = "array", items = new { type = "string" } },
                            models = new { type = "array", items = new { type = "string" } },
                            engines = new { type = "array", items = new { type = "string" } },
                            document_number = new { type = "string" },
                            connector = new { type = "string" },
                            note = new { type = "string" },
                        },
                        additionalProperties = false,
                    },
                },
                required = new[] { "view_id", "kind", "statement" },
                additionalProperties = false,
            },
        },
        new
        {
            type = "function",
            name = "locate_connector_cavity",
            description = "Locate and mark cavities on a printed connector FACE VIEW (a drawing of the connector's cavities) when the cavity's own designation is not printed inside it. Two cases: " +
                "(1) the view prints ROW and COLUMN names (for example columns 1 2 3 above and rows L M N P R … beside, so 'P-1' is row P, column 1): give every printed row name (kind 'row', at its height) and column name (kind 'column', at its position) and the cavity designations; Jalmera READS the cavity where they cross. " +
                "(2) the view prints some cavity designations (often only the corners: 1, 10, 51, 60, or letters A, B …): give them (kind 'cavity', at the centre of the cavity each one points to; follow the leader line on a crop); Jalmera DEDUCES the numbering pattern that fits ALL of them (numbers, or letters with or without the usual omitted ones such as I, O, Q) and marks a cavity only if every fitting pattern puts it at the same place; otherwise it returns the alternatives. " +
                "Give only names you actually read printed with this view. Jalmera finds the cavities drawn on the original and writes each one on the page ('Pin P-1' or, with connector, '30-way P-1') with an arrow to it. Use it whenever a pin's physical place in a connector is asked for or explained.",
            parameters = new
            {
                type = "object",
                properties = new
                {
                    view_id = new { type = "string" },
                    x = Region("left of the face view drawing"), y = Region("top of the face view drawing"),
                    width = Region("width of the face view drawing"), height = Region("height of the face view drawing"),
                    printed_view = new { type = "string", @enum = new[] { "mating face", "wire side", "not printed" }, description = "The side the drawing shows, as printed with it" },
                    references = new
                    {
                        type = "array", minItems = 2, maxItems = 16,
                        description = "What is printed with this face view: row names, column names, or cavity designations, each with its position",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                label = new { type = "string", description = "The printed name or designation, exactly ('P', '1', '51', 'A')" },
                                kind = new { type = "string", @enum = new[] { "cavity", "row", "column" } },
                                x = Region("x of the cavity it points to, or of the row/column name"), y = Region("y of the cavity it points to, or of the row/column name"),
                            },
                            required = new[] { "label", "kind", "x", "y" },
                            additionalProperties = false,
                        },
                    },
                    cavities = new { type = "array", minItems = 1, maxItems = 8, items = new { type = "string" }, description = "Cavity designations to locate, as the document writes them ('35', 'P-1', 'B')" },
                    label = new { type = "string", description = "Short connector name written before each cavity on the page ('OEM' gives 'OEM 35'); empty gives 'Pin 35'" },
                    description = new { type = "string", description = "Short description for the legend, in the user's language (for example 'VSS +')" },
                },
                required = new[] { "view_id", "x", "y", "width", "height", "printed_view", "references", "cavities", "label" },
                additionalProperties = false,
            },
        },
        new
        {
            type = "function",
            name = "clear_technical_panel_marks",
            description = "Remove the marks from the pages shown in the technical panel, when the user asks or before a different topic.",
            parameters = new { type = "object", properties = new { }, additionalProperties = false },
        },
    ];
}
