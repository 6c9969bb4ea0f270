/*
 * Plain settable property bags for settings data: a tab's path, sort, view and lock flag; a
 * panel's tabs with the index of the active one; hotlist entries; and user buttons.
 */
using System.Collections.Generic;
using NeoFiles.Core.IO;

namespace NeoFiles.Services;

/// <summary>Single tab as saved in the settings file.</summary>
public sealed class TabState
{
    /// <summary>
    /// Defaults to the empty string rather than null, so a newly created instance never has a null
    /// path.
    /// </summary>
    public string Path { get; set; } = "";
    public SortColumn Sort { get; set; }
    public bool Descending { get; set; }
    public ViewMode View { get; set; }
    public bool Locked { get; set; }
}

/// <summary>Persisted state of a file panel.</summary>
public sealed class PanelState
{
    public List<TabState> Tabs { get; set; } = new();
    public int Active { get; set; }
}

public sealed class HotlistEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}

public sealed class UserButton
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Parameters { get; set; } = "";
    public string StartIn { get; set; } = "";
}
