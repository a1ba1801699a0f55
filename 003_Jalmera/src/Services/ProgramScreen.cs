using System.Collections.Generic;

namespace Jalmera.Services;

/// <summary>A snapshot of a program's visible screen.</summary>
public sealed record ProgramScreen(
    string Program,
    string Version,
    string VersionSource,
    string Process,
    string Window,
    IReadOnlyList<string> Dialogs,
    IReadOnlyList<string> MenuBar,
    IReadOnlyList<string> MenuPath,
    IReadOnlyList<IReadOnlyList<string>> OpenMenus,
    IReadOnlyList<string> Tabs,
    string SelectedTab,
    IReadOnlyList<string> SelectedItems,
    IReadOnlyList<ScreenField> Parameters,
    IReadOnlyList<ScreenTable> Tables,
    IReadOnlyList<string> Buttons,
    int Elements,
    IReadOnlyList<string>? Status = null,
    IReadOnlyList<string>? Unavailable = null);

/// <summary>A named value read from a program window; Source is "field" or "table:&lt;caption&gt;".</summary>
public sealed record ScreenField(string Name, string Value, string? Unit, string Source);

/// <summary>A data grid read from a program window: caption, header cells and rows of cells.</summary>
public sealed record ScreenTable(string Caption, IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows);
