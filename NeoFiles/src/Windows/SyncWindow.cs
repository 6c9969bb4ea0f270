/*
 * Shows a window that compares two folders and lets the user adjust and then run a per-item
 * synchronization plan. Compare reads the text boxes and options, asks DirectoryCompare for a list
 * of SyncItem entries, and stores both the list and the folder pair it came from. Fill rebuilds
 * the visible rows from that shared list through the filter boxes. Double-click and the arrow,
 * Delete and Space keys change each item's Action in place and refill. Synchronize hands the
 * stored folders and items to DirectoryCompare.ExecuteAsync, and the cancel button reaches that
 * run through _ctl.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeoFiles.Controls;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Sync;
using NeoFiles.Dialogs;

namespace NeoFiles.Windows;

/// <summary>Compare and synchronize folders.</summary>
public sealed class SyncWindow : ToolWindow
{
    /// <summary>
    /// These are plain boxes: the folders and mask are read only when Compare runs.
    /// </summary>
    private readonly TextBox _left, _right, _mask;
    private readonly CheckBox _sub, _content, _ignoreDate, _hours, _asym;
    private readonly CheckBox _showEqual, _showDiff, _showLeft, _showRight;
    private readonly ListView _list;
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// The full comparison result; the filter boxes only change which of these become rows, and
    /// action edits write straight into these items.
    /// </summary>
    private List<SyncItem> _items = [];
    /// <summary>
    /// The folders that _items were compared in; Synchronize works on these, not on the boxes.
    /// </summary>
    private (string Left, string Right) _folders = ("", "");
    /// <summary>
    /// Set only while Synchronize is running; the cancel button calls Cancel on it and does nothing
    /// while it is null.
    /// </summary>
    private OperationControl? _ctl;

    /// <summary>
    /// Builds the layout top to bottom: folder boxes, options, view filters, buttons with status
    /// and progress, then the list, with the hint pinned to the bottom.
    /// </summary>
    public SyncWindow(string left, string right) : base("Ordner synchronisieren", 1150, 800)
    {
        _left = new TextBox { Text = left };
        _right = new TextBox { Text = right };
        _mask = new TextBox { Text = "*", Width = 140, Margin = new Thickness(0, 0, 16, 0) };
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _progress = new ProgressBar { Maximum = 1, Width = 200, Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed };

        // The middle column is a fixed 16-pixel gap, so the right folder panel goes into column 2.
        var folders = new Grid();
        folders.ColumnDefinitions.Add(new ColumnDefinition());
        folders.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        folders.ColumnDefinitions.Add(new ColumnDefinition());
        var l = new StackPanel(); l.Children.Add(Label("Links")); l.Children.Add(_left);
        var r = new StackPanel(); Grid.SetColumn(r, 2); r.Children.Add(Label("Rechts")); r.Children.Add(_right);
        folders.Children.Add(l); folders.Children.Add(r);

        var opts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        opts.Children.Add(new TextBlock { Text = "Maske:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        opts.Children.Add(_mask);
        _sub = OptionBox(opts, "Unterordner", true);
        _content = OptionBox(opts, "Nach Inhalt", false, "Dateien gleicher Größe Byte für Byte vergleichen (langsamer)");
        _ignoreDate = OptionBox(opts, "Datum ignorieren");
        _hours = OptionBox(opts, "Sommerzeit (±1 h) ignorieren", true);
        _asym = OptionBox(opts, "Asymmetrisch (rechts = Kopie von links)", false, "Rechts wird an links angeglichen: neuere links kopieren, nur rechts vorhandene löschen");

        var filters = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        filters.Children.Add(new TextBlock { Text = "Anzeigen:", Margin = new Thickness(0, 0, 8, 0) });
        _showLeft = FilterBox(filters, "nur links / links neuer", true);
        _showRight = FilterBox(filters, "nur rechts / rechts neuer", true);
        _showDiff = FilterBox(filters, "unterschiedlich", true);
        _showEqual = FilterBox(filters, "gleich", false);

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 10) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(btns, Dock.Right);
        // Marked IsDefault so that pressing Enter in the window runs a comparison.
        var compare = Btn("Vergleichen", (_, _) => Compare(), primary: true);
        compare.IsDefault = true;
        btns.Children.Add(compare);
        btns.Children.Add(Btn("Synchronisieren", (_, _) => Synchronize()));
        btns.Children.Add(Btn("Abbrechen", (_, _) => _ctl?.Cancel()));
        actions.Children.Add(btns);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        var barPanel = new StackPanel { Orientation = Orientation.Horizontal };
        barPanel.Children.Add(_status);
        barPanel.Children.Add(_progress);
        actions.Children.Add(barPanel);

        // Each tuple binds a column to a Row property by name, so renaming a Row property needs
        // the matching nameof here.
        _list = MakeGrid(
            ("Pfad", nameof(Row.Path), 330),
            ("Größe", nameof(Row.LeftSize), 80),
            ("Datum links", nameof(Row.LeftDate), 120),
            ("Aktion", nameof(Row.Action), 70),
            ("Datum rechts", nameof(Row.RightDate), 120),
            ("Größe", nameof(Row.RightSize), 80),
            ("Status", nameof(Row.State), 100));
        _list.MouseDoubleClick += (_, _) => CycleAction();
        _list.KeyDown += OnListKey;

        var hint = new TextBlock
        {
            Text = "Tipp: Doppelklick wechselt die Aktion · Pfeil links/rechts setzt die Richtung · Leertaste = nichts tun",
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 0)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");

        var dock = new DockPanel();
        // Top panels are docked before the hint and the card, so the card, added last, fills the
        // space left in the middle.
        foreach (UIElement e in new UIElement[] { folders, opts, filters, actions }) { DockPanel.SetDock(e, Dock.Top); dock.Children.Add(e); }
        DockPanel.SetDock(hint, Dock.Bottom);
        dock.Children.Add(hint);
        dock.Children.Add(Card(_list));
        Content = dock;
    }

    /// <summary>
    /// The folder pair is captured before the await, so edits to the boxes during the comparison
    /// don't change which folders _folders records.
    /// </summary>
    private async void Compare()
    {
        if (!Directory.Exists(_left.Text) || !Directory.Exists(_right.Text)) { _status.Text = "Bitte zwei vorhandene Ordner angeben."; return; }
        _status.Text = "Vergleiche …";
        var folders = (_left.Text, _right.Text);
        try
        {
            // If CompareAsync throws, the assignment never happens and the previous _items and
            // _folders stay as they were.
            _items = await DirectoryCompare.CompareAsync(folders.Item1, folders.Item2, new SyncOptions
            {
                Recursive = _sub.IsChecked == true,
                CompareContent = _content.IsChecked == true,
                IgnoreDate = _ignoreDate.IsChecked == true,
                IgnoreHourShift = _hours.IsChecked == true,
                Asymmetric = _asym.IsChecked == true,
                Mask = _mask.Text
            }, new Progress<string>(s => _status.Text = s));
            _folders = folders;
            Fill();
        }
        catch (Exception ex) { _status.Text = "⚠ " + ex.Message; }
    }

    /// <summary>
    /// Rebuilds the rows from _items on every call; the status line counts all items, including
    /// those hidden by the filters.
    /// </summary>
    private void Fill()
    {
        // Returns early if the list has not been assigned yet.
        if (_list is null) return;
        _list.ItemsSource = (from i in _items
                             where i.State switch
                             {
                                 // States not named here, such as DifferentContent, fall to the
                                 // last arm and are shown through the "unterschiedlich" box.
                                 SyncState.Equal => _showEqual.IsChecked == true,
                                 SyncState.LeftOnly or SyncState.LeftNewer => _showLeft.IsChecked == true,
                                 SyncState.RightOnly or SyncState.RightNewer => _showRight.IsChecked == true,
                                 _ => _showDiff.IsChecked == true
                             }
                             select new Row { Item = i }).ToList();
        int actions = _items.Count(i => i.Action != SyncAction.None);
        _status.Text = $"{_items.Count} Einträge · {_items.Count(i => i.State == SyncState.Equal)} gleich · " +
                       $"{_items.Count - _items.Count(i => i.State == SyncState.Equal)} unterschiedlich · {actions} Aktionen";
    }

    /// <summary>
    /// Steps every selected item through None, copy right, copy left, then a delete of the only
    /// existing side, then None again. For a RightOnly item: None → CopyToRight → CopyToLeft →
    /// DeleteRight → None; for an item present on both sides, CopyToLeft goes straight back to
    /// None.
    /// </summary>
    private void CycleAction()
    {
        foreach (Row row in _list.SelectedItems.Cast<Row>())
        {
            row.Item.Action = row.Item.Action switch
            {
                SyncAction.None => SyncAction.CopyToRight,
                SyncAction.CopyToRight => SyncAction.CopyToLeft,
                SyncAction.CopyToLeft => row.Item.State == SyncState.RightOnly ? SyncAction.DeleteRight :
                                     row.Item.State == SyncState.LeftOnly ? SyncAction.DeleteLeft : SyncAction.None,
                _ => SyncAction.None
            };
        }
        Fill();
    }

    /// <summary>
    /// Asks for confirmation with the copy and delete counts, then runs the whole item list against
    /// the folders of the last successful comparison, not against the current text boxes.
    /// </summary>
    private async void Synchronize()
    {
        List<SyncItem> work = _items.Where(i => i.Action != SyncAction.None).ToList();
        if (work.Count == 0) { _status.Text = "Keine Aktionen ausgewählt."; return; }
        // Everything that is not a delete counts as a copy in the dialog text, e.g. 5 actions with
        // 2 deletes read "3 Element(e) kopieren und 2 löschen".
        int deletions = work.Count(i => i.Action is SyncAction.DeleteLeft or SyncAction.DeleteRight);
        if (MessageDialog.Show(this, "Synchronisieren",
            $"{work.Count - deletions} Element(e) kopieren" + (deletions > 0 ? $" und {deletions} löschen" : "") + "?",
            MessageBoxButton.YesNo, deletions > 0 ? DialogIcon.Question : DialogIcon.Info) != MessageBoxResult.Yes) return;

        // The control is disposed when the method returns; _ctl is cleared before that so the
        // cancel button no longer reaches it.
        using var ctl = new OperationControl();
        _ctl = ctl;
        _progress.Visibility = Visibility.Visible;
        var result = await DirectoryCompare.ExecuteAsync(_folders.Left, _folders.Right, _items, ctl,
            new Progress<OperationProgress>(p =>
            {
                _progress.Value = p.Fraction;
                _status.Text = $"{p.FilesDone}/{p.FilesTotal} · {p.CurrentItem}";
            }));
        _ctl = null;
        _progress.Visibility = Visibility.Collapsed;
        // Refills first so the summary written next replaces the counts Fill puts into the status
        // line.
        Fill();
        _status.Text = (result.Cancelled ? "Abgebrochen. " : "Fertig. ") +
                       $"{result.Files} Dateien, {result.Folders} Ordner" + (result.Errors.Count > 0 ? $", {result.Errors.Count} Fehler" : "");
        if (result.Errors.Count > 0)
            MessageDialog.Show(this, "Synchronisieren", string.Join("\n", result.Errors.Take(20)), MessageBoxButton.OK, DialogIcon.Warning);
    }

    /// <summary>
    /// Adds a plain option check box to the panel; options take effect only at the next Compare.
    /// </summary>
    private static CheckBox OptionBox(Panel panel, string text, bool on = false, string? tip = null)
    {
        var c = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 4, 16, 4), ToolTip = tip };
        panel.Children.Add(c);
        return c;
    }
    /// <summary>
    /// Unlike option boxes, each click on a filter box refills the list at once.
    /// </summary>
    private CheckBox FilterBox(Panel panel, string text, bool on)
    {
        var c = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 0, 16, 0) };
        c.Click += (_, _) => Fill();
        panel.Children.Add(c);
        return c;
    }
    /// <summary>
    /// Left and Right set the copy direction for every selected row; Delete and Space clear it.
    /// Other keys return unhandled so normal list navigation keeps working.
    /// </summary>
    private void OnListKey(object sender, KeyEventArgs e)
    {
        var rows = _list.SelectedItems.Cast<Row>().ToList();
        SyncAction? a = e.Key switch { Key.Left => SyncAction.CopyToLeft, Key.Right => SyncAction.CopyToRight, Key.Delete or Key.Space => SyncAction.None, _ => null };
        if (a is null) return;
        foreach (Row row in rows) row.Item.Action = a.Value;
        // Marking the key handled keeps the ListView from also acting on the arrow keys.
        e.Handled = true;
        Fill();
    }

    /// <summary>One row in the synchronization list.</summary>
    private sealed class Row
    {
        public required SyncItem Item { get; init; }
        public string Path => Item.RelativePath + (Item.IsDirectory ? "\\" : "");
        /// <summary>
        /// A missing left size shows "&lt;DIR&gt;" for a folder present on the left, and nothing
        /// when the entry exists only on the right.
        /// </summary>
        public string LeftSize => Item.LeftSize == null ? (Item.IsDirectory && Item.State != SyncState.RightOnly ? "<DIR>" : "") : Core.Model.SizeFormat.Short(Item.LeftSize.Value);
        public string LeftDate => Item.LeftDate?.ToString("dd.MM.yyyy HH:mm") ?? "";
        public string State => Item.State switch
        {
            SyncState.Equal => "=", SyncState.LeftOnly => "nur links", SyncState.RightOnly => "nur rechts",
            SyncState.LeftNewer => "links neuer", SyncState.RightNewer => "rechts neuer",
            SyncState.DifferentContent => "≠ Inhalt", _ => "≠ Größe"
        };
        /// <summary>
        /// Any action without an arm here, None included, shows as an empty cell.
        /// </summary>
        public string Action => Item.Action switch { SyncAction.CopyToRight => "  →  ", SyncAction.CopyToLeft => "  ←  ", SyncAction.DeleteLeft => " ✗ links", SyncAction.DeleteRight => " ✗ rechts", _ => "" };
        public string RightDate => Item.RightDate?.ToString("dd.MM.yyyy HH:mm") ?? "";
        /// <summary>
        /// Mirrors LeftSize: a folder shows "&lt;DIR&gt;" unless it exists only on the left.
        /// </summary>
        public string RightSize => Item.RightSize == null ? (Item.IsDirectory && Item.State != SyncState.LeftOnly ? "<DIR>" : "") : Core.Model.SizeFormat.Short(Item.RightSize.Value);
    }
}
