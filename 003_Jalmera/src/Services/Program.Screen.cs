/*
 * Wraps the screen reader for callers. ReadForeground finds the process that owns the foreground
 * window through user32 and passes its id to Read. It returns null for a zero handle, an unknown
 * owner or the caller's own process, and also when an automation or COM failure occurs while the
 * window changes. Dump builds the same cached Node tree as Read and flattens it into indented text
 * lines, one per control. Context turns a ProgramScreen into the JSON object used for the prompt
 * and telemetry, capping selected items at 10 and parameters at 40.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Automation;

namespace Jalmera.Services;

public static partial class ProgramScreenReader
{
    //############### Foreground window ###############
    public static ProgramScreen? ReadForeground(int excludeProcessId)
    {
        var hwnd = GetForegroundWindow();
        // GetWindowThreadProcessId returns zero when it fails, and a zero pid means no owner could
        // be found. Excluding the caller's own process id keeps the reader from describing itself
        // while it has focus.
        if (hwnd == IntPtr.Zero || GetWindowThreadProcessId(hwnd, out var pid) == 0 || pid == 0 || (int)pid == excludeProcessId)
        {
            return null;
        }
        try
        {
            // The window can close or rebuild between reading its owner and walking its tree, so
            // these exceptions mean nothing readable rather than a crash.
            return Read((int)pid);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            return null;
        }
    }

    //############### Raw accessibility dump (fixtures and diagnosis) ###############
    public static IReadOnlyList<string> Dump(int processId)
    {
        // The request matches the one in Read, so the dump shows the same properties and
        // control-view filtering that the extractor works from.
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
        var lines = new List<string>();
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children,
                     new PropertyCondition(AutomationElement.ProcessIdProperty, processId)))
        {
            Node root;
            // A window that disappears during enumeration is skipped, and the remaining windows
            // are still dumped.
            try { root = Build(window.GetUpdatedCache(cacheRequest), null); }
            catch (ElementNotAvailableException) { continue; }
            void Write(Node n, int depth)
            {
                // Lines indent two spaces per depth level. For example, an enabled Edit at depth 2
                // with an empty class and value 5 prints as "    Edit «Speed» [] = 5".
                lines.Add($"{new string(' ', depth * 2)}{n.Type?.ProgrammaticName.Replace("ControlType.", "")} «{n.Name}» [{n.Class}]{(n.Value.Length > 0 ? " = " + n.Value : "")}{(n.Offscreen ? " (offscreen)" : "")}{(n.Selected ? " (selected)" : "")}{(n.Expanded ? " (expanded)" : "")}{(n.Enabled ? "" : " (disabled)")}");
                foreach (var child in n.Children) Write(child, depth + 1);
            }
            Write(root, 0);
        }
        return lines;
    }

    //############### Render for the prompt & telemetry ###############
    public static JsonObject Context(ProgramScreen s) => new()
    {
        ["program"] = s.Program, ["version"] = s.Version, ["source"] = "ui_automation", ["version_source"] = s.VersionSource,
        ["window"] = s.Window,
        ["dialogs"] = new JsonArray(s.Dialogs.Select(d => (JsonNode?)d).ToArray()),
        ["menu_path"] = new JsonArray(s.MenuPath.Select(d => (JsonNode?)d).ToArray()),
        ["selected_tab"] = s.SelectedTab,
        ["status"] = new JsonArray((s.Status ?? []).Select(d => (JsonNode?)d).ToArray()),
        ["open_menu"] = new JsonArray((s.OpenMenus.LastOrDefault() ?? []).Select(d => (JsonNode?)d).ToArray()),
        ["unavailable"] = new JsonArray((s.Unavailable ?? []).Select(d => (JsonNode?)d).ToArray()),
        ["selected"] = new JsonArray(s.SelectedItems.Take(10).Select(d => (JsonNode?)d).ToArray()),
        ["parameters"] = new JsonArray(s.Parameters.Take(40).Select(p => (JsonNode?)new JsonObject
        {
            // Each parameter becomes its own object, and a null unit goes out as a JSON null. Null
            // Status and Unavailable become empty arrays, and open_menu carries only the innermost
            // open menu, which is the last list in OpenMenus.
            ["name"] = p.Name, ["value"] = p.Value, ["unit"] = p.Unit, ["source"] = p.Source
        }).ToArray())
    };
}
