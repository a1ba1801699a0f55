/*
 * Read takes one snapshot of the top-level windows of a process and turns it into a ProgramScreen,
 * returning null when no window can be read. It caches each window's control-view subtree, builds
 * Node trees, and picks a main window. It then runs separate passes for dialogs, the menu bar and
 * open menu chain, selection and tabs, status text, tables and their name/value rows, labelled
 * fields, and buttons. Last, it reads the executable's product name and version and reconciles
 * them with the result of ScreenProgram.Detect, which can also supply a version taken from window
 * titles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Linq;
using System.Text.Json.Nodes;

namespace Jalmera.Services;

public static partial class ProgramScreenReader
{
    public static ProgramScreen? Read(int processId)
    {
        // Element plus Descendants, with the control-view filter, fetches each window's whole
        // subtree and the listed properties in one request, and Build reads only these cached
        // values. IsModal is cached for the main-window choice below.
        var cacheRequest = new CacheRequest
        {
            AutomationElementMode = AutomationElementMode.Full,
            TreeScope = TreeScope.Element | TreeScope.Descendants,
            TreeFilter = Automation.ControlViewCondition
        };
        foreach (var property in new[]
        {
            AutomationElement.NameProperty, AutomationElement.ControlTypeProperty,
            AutomationElement.ClassNameProperty, AutomationElement.IsOffscreenProperty,
            AutomationElement.IsEnabledProperty, ValuePattern.ValueProperty,
            SelectionItemPattern.IsSelectedProperty, ExpandCollapsePattern.ExpandCollapseStateProperty,
            WindowPattern.IsModalProperty
        })
        {
            cacheRequest.Add(property);
        }

        var windows = new List<(Node Root, bool Modal)>();
        // Only direct children of the desktop that belong to the process are read, so each
        // top-level window or separate popup becomes its own root.
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children,
                     new PropertyCondition(AutomationElement.ProcessIdProperty, processId)))
        {
            AutomationElement cached;
            try { cached = window.GetUpdatedCache(cacheRequest); }
            catch (ElementNotAvailableException) { continue; }
            var root = Build(cached, null);
            // Roots without the Window pattern return NotSupported here and count as non-modal.
            var modal = cached.GetCachedPropertyValue(WindowPattern.IsModalProperty, true) is true;
            windows.Add((root, modal));
        }
        if (windows.Count == 0)
        {
            return null;
        }

        // flat holds every node of every window in pre-order, one window after another. Passes
        // that use it see dialogs and popups as well as the main window.
        var flat = windows.SelectMany(w => Walk(w.Root)).ToList();
        // The main window is the visible, non-modal Window root with the most nodes. If no root
        // qualifies, the first enumerated root is used, so main is set whenever Read gets this
        // far.
        var main = windows
            .Where(w => !w.Root.Offscreen && w.Root.Type == ControlType.Window && !w.Modal)
            .OrderByDescending(w => Walk(w.Root).Count())
            .Select(w => w.Root)
            .FirstOrDefault()
            ?? windows[0].Root;
        //############### Open dialogs ###############
        var dialogs = windows.Where(w => w.Root != main && w.Root.Type == ControlType.Window && !w.Root.Offscreen && w.Root.Name.Length > 0)
            .Select(w => w.Root.Name)
            .ToList();
        //############### Menu bar ###############
        var menuBar = Walk(main).FirstOrDefault(n =>
            (n.Type == ControlType.MenuBar || n.Type == ControlType.Menu)
            && !n.Offscreen && !InTitleBar(n)
            && n.Parent?.Type != ControlType.MenuItem
            && n.Children.Any(c => c.Type == ControlType.MenuItem));
        // The menu bar is the first visible MenuBar or Menu in the main window that is not inside
        // a title bar, not a submenu of a MenuItem, and has MenuItem children. Its named items
        // become topMenus, or an empty list when there is no menu bar.
        var topMenus = menuBar?.Children.Where(c => c.Type == ControlType.MenuItem && c.Name.Length > 0)
            .Select(c => c.Name).ToList() ?? new List<string>();
        //############### Open menus path & items ###############
        var menuPath = new List<string>();
        // openMenus gets one list of item names per expanded level. menuChain keeps those item
        // nodes so their disabled ones can be reported as unavailable at the end.
        var openMenus = new List<IReadOnlyList<string>>();
        var menuChain = new List<Node>();
        var chain = menuBar?.Children.Where(c => c.Type == ControlType.MenuItem).ToList() ?? new List<Node>();
        while (true)
        {
            // Each round follows the first expanded item at the current level and records its
            // name. chain is then replaced by that item's MenuItems, whether they are direct
            // children or wrapped in a Menu. For example, File expanded and then Export expanded
            // gives the path [File, Export].
            var open = chain.FirstOrDefault(i => i.Expanded);
            if (open == null)
            {
                break;
            }
            menuPath.Add(open.Name);
            chain = open.Children.SelectMany<Node, Node>(c =>
                c.Type == ControlType.MenuItem ? new[] { c }
                : c.Type == ControlType.Menu ? c.Children.Where(x => x.Type == ControlType.MenuItem)
                : Array.Empty<Node>()).ToList();
            // A level with no items adds no list, and the next round then finds nothing expanded
            // and ends the loop.
            if (chain.Count > 0)
            {
                openMenus.Add(chain.Where(i => i.Name.Length > 0).Select(i => i.Name).ToList());
                menuChain.AddRange(chain);
            }
            // Caps the path at nine entries.
            if (menuPath.Count > 8)
            {
                break;
            }
        }
        // Fallback: context menus open as separate top-level windows
        if (menuPath.Count == 0)
        {
            // Each visible Menu in any non-main window adds its named items in walk order, and
            // menus without named items are dropped.
            openMenus.AddRange(windows.Where(w => w.Root != main).SelectMany(w => Walk(w.Root))
                .Where(n => n.Type == ControlType.Menu && !n.Offscreen)
                .Select(n => (IReadOnlyList<string>)n.Children.Where(c => c.Type == ControlType.MenuItem && c.Name.Length > 0).Select(c => c.Name).ToList())
                .Where(l => l.Count > 0));
        }
        //############### Tree / list selection ###############
        var selection = flat.Where(n => n.Selected && n.Type == ControlType.TreeItem).Select(TreePath)
            .Concat(flat.Where(n => n.Selected && n.Type == ControlType.ListItem && n.Parent?.Type == ControlType.List).Select(n => n.Name))
            .Where(x => x.Length > 0).Distinct().ToList();
        // Selected tree items are reported as full paths and selected list items by name, with
        // duplicates removed. Tabs come from all windows, and the selected tab is the first
        // selected visible TabItem, or null.
        var tabItems = flat.Where(t => t.Type == ControlType.TabItem && !t.Offscreen).ToList();
        var selectedTab = tabItems.FirstOrDefault(t => t.Selected)?.Name;
        var tabs = tabItems.Select(t => t.Name).Where(x => x.Length > 0).ToList();
        //############### Status bar messages ###############
        var status = Walk(main).Where(n => n.Type == ControlType.StatusBar).SelectMany(Walk)
            .Where(n => n.Type == ControlType.Text && n.Name.Trim().Length > 0).Select(n => n.Name.Trim()).Distinct().ToList();
        //############### Data tables ###############
        var tables = new List<ScreenTable>();
        var controls = new List<ScreenField>();
        // Since flat holds every node, grids nested inside other grids become tables of their own.
        foreach (var grid in flat.Where(n => (n.Type == ControlType.DataGrid || n.Type == ControlType.Table) && !n.Offscreen))
        {
            var headers = Walk(grid).Where(n => n.Type == ControlType.HeaderItem).Select(n => n.Name.Trim()).ToList();
            // Blank headers at the end are trimmed, but blank headers in the middle keep their
            // place, so header indexes still line up with cell indexes.
            while (headers.Count > 0 && headers[^1].Length == 0)
            {
                headers.RemoveAt(headers.Count - 1);
            }
            // Rows are DataItem children, or Custom or untyped children that have children. Header
            // cells are dropped so that cell i matches header i, and rows with no cells are
            // discarded.
            var gridRows = grid.Children.Where(c => c.Type == ControlType.DataItem || ((c.Type == ControlType.Custom || c.Type == null) && c.Children.Count > 0))
                .Select(r => r.Children.Where(c => c.Type != ControlType.HeaderItem && c.Type != ControlType.Header).Select(CellText).ToList())
                .Where(r => r.Count > 0).ToList<IReadOnlyList<string>>();
            // A grid without a name of its own takes the nearest preceding text label among its
            // siblings.
            var caption = grid.Name.Length > 0 ? grid.Name : NearestLabel(grid);
            tables.Add(new ScreenTable(caption, headers, gridRows));
            //############### Value cells ###############
            var nameIx = headers.FindIndex(h => NameColumn.IsMatch(h));
            var valueIx = headers.FindIndex(h => ValueColumn.IsMatch(h));
            var unitIx = headers.FindIndex(h => UnitColumn.IsMatch(h));
            if (nameIx >= 0 && valueIx >= 0)
            {
                foreach (var row in gridRows)
                {
                    // Rows too short to reach both columns, or with a blank name or value, are
                    // skipped.
                    if (row.Count <= Math.Max(nameIx, valueIx) || row[nameIx].Trim().Length == 0 || row[valueIx].Trim().Length == 0)
                    {
                        continue;
                    }
                    var val = row[valueIx].Trim();
                    // A non-blank unit column wins. Otherwise ValueWithUnit may split the value,
                    // so "230 V" becomes value "230" and unit "V".
                    var unit = unitIx >= 0 && unitIx < row.Count && row[unitIx].Trim().Length > 0 ? row[unitIx].Trim() : null;
                    if (unit == null)
                    {
                        var m = ValueWithUnit.Match(val);
                        if (m.Success)
                        {
                            val = m.Groups[1].Value;
                            unit = m.Groups[2].Value;
                        }
                    }
                    // The source names the table by its caption, or "table" when the grid has
                    // none.
                    controls.Add(new ScreenField(row[nameIx].Trim(), val, unit, $"table:{(caption.Length > 0 ? caption : "table")}"));
                }
            }
        }
        //############### Labelled edit controls ###############
        foreach (var holder in flat)
        {
            // Starting at 1 pairs each child with the sibling just before it. Only a Text directly
            // before a visible Edit or ComboBox counts as its label, with a trailing colon
            // removed, so "Speed:" becomes "Speed".
            for (var i = 1; i < holder.Children.Count; i++)
            {
                var edit = holder.Children[i];
                var label = holder.Children[i - 1];
                var isEdit = edit.Type == ControlType.Edit || edit.Type == ControlType.ComboBox;
                if (edit.Offscreen || !isEdit || label.Type != ControlType.Text)
                {
                    continue;
                }
                var name = label.Name.Trim().TrimEnd(':').Trim();
                var val = edit.Value.Trim();
                if (edit.Type == ControlType.ComboBox && val.Length == 0)
                {
                    // A ComboBox with no value text falls back to the name of its first selected
                    // descendant.
                    val = Walk(edit).FirstOrDefault(n => n.Selected)?.Name.Trim() ?? "";
                }
                if (name.Length == 0 || val.Length == 0)
                {
                    continue;
                }
                string? unit = null;
                // A unit inside the value wins. Otherwise a short Text sibling right after the
                // control, such as "rpm", is taken as the unit.
                var m2 = ValueWithUnit.Match(val);
                if (m2.Success)
                {
                    val = m2.Groups[1].Value;
                    unit = m2.Groups[2].Value;
                }
                else if (i + 1 < holder.Children.Count && holder.Children[i + 1].Type is ControlType t && t == ControlType.Text
                         && Regex.IsMatch(holder.Children[i + 1].Name.Trim(), @"^[A-Za-z%°µΩ/]{1,8}$"))
                {
                    unit = holder.Children[i + 1].Name.Trim();
                }
                controls.Add(new ScreenField(name, val, unit, "field"));
            }
        }
        //############### Buttons ###############
        var buttons = flat.Where(n => n.Type == ControlType.Button && !n.Offscreen && n.Enabled
                                      && n.Name.Trim().Length > 0 && n.Parent?.Type != ControlType.TitleBar)
            .Select(n => n.Name.Trim()).Distinct().ToList();
        //############### Process & file version ###############
        var exePath = "";
        var appVersion = "";
        string? versionSource = null;
        string? exeVersion = null;
        // The process may exit or deny access to its main module. The caught exceptions leave the
        // defaults: an empty name and product, and no version.
        try
        {
            using var process = Process.GetProcessById(processId);
            // exePath holds the process name, not a file path.
            exePath = process.ProcessName;
            var file = process.MainModule?.FileName;
            if (file != null)
            {
                var info = FileVersionInfo.GetVersionInfo(file);
                // Trademark signs are removed so that detection and the Contains check below
                // compare plain product text.
                appVersion = (info.ProductName ?? "").Replace("®", "").Replace("™", "").Trim();
                // ProductVersion is preferred, and FileVersion is used only when it is null. A
                // blank result becomes null, and only a non-blank version is marked as coming from
                // the file.
                exeVersion = (info.ProductVersion ?? info.FileVersion)?.Trim();
                if (string.IsNullOrEmpty(exeVersion))
                {
                    exeVersion = null;
                }
                else
                {
                    versionSource = "file";
                }
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException or UnauthorizedAccessException) { }
        //############### Program detection ###############
        var detection = ScreenProgram.Detect([main.Name, appVersion, .. dialogs]);
        // The detected program name wins. The product name is the fallback, and the result is null
        // when both are missing.
        var program = detection?.Program ?? (appVersion.Length > 0 ? appVersion : null);
        // If the product name does not contain the detected program, the file version is not taken
        // as that program's version and is dropped. An empty product name also causes the drop.
        if (detection != null && !appVersion.Contains(detection.Program, StringComparison.OrdinalIgnoreCase))
        {
            exeVersion = null;
            versionSource = null;
        }
        // A version taken from the titles fills in only when no file version remains, and it is
        // then marked as coming from the title.
        if (exeVersion == null && detection?.Version is { } version)
        {
            exeVersion = version;
            versionSource = "title";
        }
        //############### Return full screen reading ###############
        return new ProgramScreen(
            program,
            exeVersion,
            versionSource,
            exePath,
            main.Name,
            dialogs,
            topMenus,
            menuPath,
            openMenus,
            tabs,
            selectedTab,
            selection,
            controls,
            tables,
            buttons,
            flat.Count,
            status,
            menuChain.Where(n => !n.Enabled && n.Name.Length > 0).Select(n => n.Name).Distinct().ToList());
    }
}
