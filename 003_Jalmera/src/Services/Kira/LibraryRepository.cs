namespace Jalmera.Services.Kira;

/// <summary>A line in the library list: enough to find and open a document.</summary>
public sealed record LibraryDocument
    (Guid Id, string Title, string Manufacturer, string DocType, string DocumentNumber, string Revision,
     string? SourceReference, string ModelYears, string? ExtractionNote, int PageCount, bool Shared,
     byte[]? Pdf, bool AiRestricted = false, bool Local = false)
{
    /// <summary>Where the document's PDF is kept under a documents root, named by its id.</summary>
    public string RelativePath => System.IO.Path.Combine("library", Id.ToString("N") + ".pdf");
}

/// <summary>Result of reading one document for display.</summary>
public sealed record LibraryDocumentOutcome(string Status, LibraryDocument? Document, string? SourceUrl = null);

/// <summary>One page-matched excerpt returned by a library search.</summary>
public sealed record LibraryHit
    (Guid DocumentId, string Title, string Manufacturer, string[] Models, string ModelYears, string DocType,
     string DocumentNumber, string Revision, string? SourceReference, int Page, string Snippet, bool Shared,
     string[] MatchedTerms, string TextSource = "")
{
    // True when the hit's text came from OCR rather than the document's text layer.
    public bool Ocr => TextSource == "ocr";
}

/// <summary>Result of a library search the tool should answer from.</summary>
public sealed record LibrarySearchOutcome(string Status, string Query, IReadOnlyList<LibraryHit> Hits);
