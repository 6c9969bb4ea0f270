/*
 * A WPF tool window for renaming several file entries at once. Each form field, check box and the
 * case list calls Update on change. Update builds a MultiRenameOptions from the controls, asks
 * MultiRename.Preview for the new names, shows them in the grid and sums them up in the status
 * line. Execute renames exactly the entries in _current, the preview from the last Update, and
 * keeps the returned From/To pairs as a single undo step. Execute and Undo both rewrite _entries
 * with the resulting paths, so the next preview starts from the names now on disk.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Core.Model;
using NeoFiles.Core.Rename;
using NeoFiles.Dialogs;

namespace NeoFiles.Windows;

public sealed class MultiRenameWindow : ToolWindow
{
    /// <summary>
    /// Holds the entries without parent entries. Execute and Undo replace items in place, so the
    /// list always reflects the current names.
    /// </summary>
    private readonly List<FileEntry> _entries;
    private readonly TextBox _name, _ext, _search, _replace, _start, _step, _digits;
    private readonly CheckBox _regex, _matchCase, _inclExt;
    private readonly ComboBox _case;
    private readonly ListView _preview;
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The last preview computed by Update. Execute acts on this list as it stands and does not
    /// recompute it.
    /// </summary>
    private List<RenamePreview> _current = new();
    /// <summary>
    /// Holds the From/To full paths of the last successful renames. Null means there is nothing to
    /// undo, and each Execute overwrites it, so only one step can be undone.
    /// </summary>
    private List<(string From, string To)>? _undo;
    private readonly Button _undoButton;

    public MultiRenameWindow(List<FileEntry> entries) : base("Mehrfach-Umbenennen", 1100, 780)
    {
        _entries = entries.Where(e => !e.IsParent).ToList();

        // Local helper that adds a dim label and a text box to the panel. The initial text is set
        // before the TextChanged handler is attached, so only later edits call Update.
        TextBox Field(Panel panel, string label, string value)
        {
            panel.Children.Add(Label(label, "TextDim"));
            var b = new TextBox { Text = value };
            b.TextChanged += (_, _) => Update();
            panel.Children.Add(b);
            return b;
        }

        var form = new Grid();
        for (int i = 0; i < 3; i++) form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Panel Col(int col)
        {
            // Columns 0 and 1 get a 16-unit right gap and the last column gets none.
            var p = new StackPanel { Margin = new Thickness(0, 0, col < 2 ? 16 : 0, 0) };
            Grid.SetColumn(p, col);
            form.Children.Add(p);
            return p;
        }

        var c0 = Col(0);
        c0.Children.Add(CaptionText("MASKE"));
        _name = Field(c0, "Dateiname", "[N]");
        var tokens = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var (tok, tip) in new[] { ("[N]","Name"), ("[N1-3]","Zeichen 1–3"), ("[E]","Erweiterung"), ("[C]","Zähler"),
            ("[P]","Ordnername"), ("[Y]","Jahr"), ("[M]","Monat"), ("[D]","Tag"), ("[d]","Datum"), ("[t]","Uhrzeit") })
        {
            var b = new Button { Content = tok, ToolTip = tip, Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 4), MinWidth = 0, FontSize = 11 };
            // Inserts the token at the caret. For example, with caret 3 in "[N]" and token "[C]"
            // the text becomes "[N][C]" with the caret at 6. Assigning Text raises TextChanged,
            // which refreshes the preview.
            b.Click += (_, _) =>
            {
                int caret = _name.CaretIndex;
                _name.Text = _name.Text.Insert(caret, tok);
                // The caret is set again after the Text assignment so typing continues right after
                // the inserted token.
                _name.CaretIndex = caret + tok.Length;
                _name.Focus();
            };
            tokens.Children.Add(b);
        }
        c0.Children.Add(tokens);
        _ext = Field(c0, "Erweiterung", "[E]");

        var c1 = Col(1);
        c1.Children.Add(CaptionText("SUCHEN & ERSETZEN"));
        _search = Field(c1, "Suchen nach (mehrere mit |)", "");
        _replace = Field(c1, "Ersetzen durch", "");
        var opts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        _regex = new CheckBox { Content = "Regex", Margin = new Thickness(0, 0, 12, 0) };
        _matchCase = new CheckBox { Content = "Groß/klein", Margin = new Thickness(0, 0, 12, 0) };
        _inclExt = new CheckBox { Content = "inkl. Erweiterung" };
        foreach (var cb in new[] { _regex, _matchCase, _inclExt })
        {
            cb.Click += (_, _) => Update();
            opts.Children.Add(cb);
        }
        c1.Children.Add(opts);

        var c2 = Col(2);
        c2.Children.Add(CaptionText("ZÄHLER [C] & SCHREIBWEISE"));
        var counter = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        var n0 = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        _start = Field(n0, "Start", "1");
        counter.Children.Add(n0);
        var n1 = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        _step = Field(n1, "Schritt", "1");
        counter.Children.Add(n1);
        var n2 = new StackPanel();
        _digits = Field(n2, "Stellen", "1");
        counter.Children.Add(n2);
        c2.Children.Add(counter);
        c2.Children.Add(Label("Groß-/Kleinschreibung", "TextDim"));
        _case = new ComboBox();
        // Options casts SelectedIndex straight to CaseMode, so this item order must match the
        // enum's values.
        foreach (var s in new[] { "Unverändert", "alles klein", "ALLES GROSS", "Erster Buchstabe groß", "Jedes Wort Groß" })
            _case.Items.Add(s);
        _case.SelectedIndex = 0;
        _case.SelectionChanged += (_, _) => Update();
        c2.Children.Add(_case);

        var bar = new DockPanel { Margin = new Thickness(0, 14, 0, 10) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        buttons.Children.Add(Btn("Umbenennen", (_, _) => Execute(), primary: true));
        _undoButton = Btn("Rückgängig", (_, _) => Undo());
        _undoButton.IsEnabled = false;
        buttons.Children.Add(_undoButton);
        buttons.Children.Add(Btn("Schließen", (_, _) => Close()));
        bar.Children.Add(buttons);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        bar.Children.Add(_status);

        // The grid's columns bind to the Old, New and Status properties of Row.
        _preview = MakeGrid(("Alter Name", "Old", 360.0), ("Neuer Name", "New", 420.0), ("Hinweis", "Status", 200.0));

        var root = new DockPanel();
        // Form and bar dock at the top, and the card added last fills the remaining space.
        DockPanel.SetDock(form, Dock.Top);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(form);
        root.Children.Add(bar);
        root.Children.Add(Card(_preview));
        Content = root;
        // Builds the first preview once every control exists.
        Update();
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    /// <summary>
    /// Turns the controls into options. Counter start and step fall back to 1 when the text does
    /// not parse. Digits are clamped to 1..12, so "20" becomes 12 and "0" becomes 1. A
    /// SelectedIndex of -1 is treated as 0.
    /// </summary>
    private MultiRenameOptions Options() => new()
    {
        NameMask = _name.Text,
        ExtensionMask = _ext.Text,
        Search = _search.Text,
        Replace = _replace.Text,
        SearchRegex = _regex.IsChecked == true,
        SearchMatchCase = _matchCase.IsChecked == true,
        SearchIncludesExtension = _inclExt.IsChecked == true,
        Case = (CaseMode)Math.Max(0, _case.SelectedIndex),
        CounterStart = long.TryParse(_start.Text, out var s) ? s : 1,
        CounterStep = long.TryParse(_step.Text, out var st) ? st : 1,
        CounterDigits = int.TryParse(_digits.Text, out var d) ? Math.Clamp(d, 1, 12) : 1,
    };

    private void Update()
    {
        // Returns without work while the preview grid is not yet built.
        if (_preview is null) return;
        // Any exception from building the preview is shown in the status line. In that case
        // _current and the grid keep their previous contents.
        try
        {
            _current = MultiRename.Preview(_entries, Options());
            _preview.ItemsSource = _current.Select(p =>
                new Row { Old = p.Entry.Name, New = p.NewName,
                      Status = p.Error ?? (p.NewName == p.Entry.Name ? "unverändert" : "") }).ToList();
            int changed = _current.Count(p => p.Error == null && p.NewName != p.Entry.Name);
            int errors = _current.Count(p => p.Error != null);
            _status.Text = $"{_entries.Count} Element(e) · {changed} werden umbenannt" +
                (errors > 0 ? $" · {errors} Fehler" : "");
            // Switches the status colour to the Warning resource when any entry has an error. The
            // catch path leaves the colour as it was.
            _status.SetResourceReference(TextBlock.ForegroundProperty, errors > 0 ? "Warning" : "TextDim");
        }
        catch (Exception ex)
        {
            _status.Text = "⚠ " + ex.Message;
        }
    }

    private void Execute()
    {
        var errors = new List<string>();
        // Each failed entry is reported through the callback and collected as "name: message". The
        // returned list holds only the renames that succeeded.
        var undo = MultiRename.Execute(_current, (p, ex) => errors.Add($"{p.Entry.Name}: {ex.Message}"));
        _undo = undo;
        _undoButton.IsEnabled = undo.Count > 0;

        // Looks up old full paths without regard to case, mapping each to its new path.
        var map = undo.ToDictionary(l => l.From, l => l.To, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _entries.Count; i++)
        {
            var old = _entries[i];
            if (map.TryGetValue(old.FullPath, out var newPath))
                _entries[i] = new FileEntry(Path.GetFileName(newPath), newPath, old.IsDirectory, old.Size, old.Modified, old.Attributes);
        }
        // Recomputes the preview from the renamed entries. The status text is then replaced with
        // the rename summary.
        Update();
        _status.Text = $"{undo.Count} umbenannt" + (errors.Count > 0 ? $", {errors.Count} Fehler" : "");
        if (errors.Count > 0)
            MessageDialog.Show(this, "Umbenennen", string.Join("\n", errors.Take(20)), MessageBoxButton.OK, DialogIcon.Warning);
    }

    private void Undo()
    {
        if (_undo is null) return;
        bool undone = false;
        try
        {
            MultiRename.Undo(_undo);
            // Maps new paths back to the old ones so the entries can be restored.
            var map = _undo.ToDictionary(l => l.To, l => l.From, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _entries.Count; i++)
            {
                var cur = _entries[i];
                if (map.TryGetValue(cur.FullPath, out var path))
                    _entries[i] = new FileEntry(Path.GetFileName(path), path, cur.IsDirectory, cur.Size, cur.Modified, cur.Attributes);
            }
            undone = true;
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Rückgängig", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }
        // Clears the undo step even when MultiRename.Undo throws, so a failed undo cannot be
        // retried.
        _undo = null;
        _undoButton.IsEnabled = false;
        // Update overwrites _status.Text, so the undo note is set after it.
        Update();
        if (undone) _status.Text = "Rückgängig gemacht";
    }

    /// <summary>
    /// Display row for the preview grid. Status defaults to an empty string.
    /// </summary>
    private sealed class Row
    {
        public required string Old { get; init; }
        public required string New { get; init; }
        public string Status { get; init; } = "";
    }
}
