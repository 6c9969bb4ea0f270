/*
 * Searches one or more folders for duplicate files and lists them grouped. It helps mark every
 * copy but one per group and moves marked files to the recycle bin. A search runs asynchronously
 * under a cancellation token held in `_cts`, and its progress text goes to the status line. The
 * results become Row objects in one flat list, each labelled with its group. The marking and
 * recycle buttons read that list back from the ListView.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Core.Model;
using NeoFiles.Core.Search;
using NeoFiles.Dialogs;
using NeoFiles.Services;

namespace NeoFiles.Windows;

/// <summary>Suche nach inhaltsgleichen doppelten Dateien mit Markier-Hilfe zum Bestücken des Papierkorbs.</summary>
public sealed class DuplicatesWindow : ToolWindow
{
    private readonly ListView _list;
    /// <summary>
    /// Token source of the latest search. A new search, the cancel button and closing the window
    /// each cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly MainWindow _main;
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };

    public DuplicatesWindow(MainWindow main, string start) : base("Doppelte Dateien finden", 1050, 760)
    {
        _main = main;
        var head = new StackPanel();
        head.Children.Add(Label("Ordner (mehrere mit ; trennen)", "TextDim"));
        var roots = new TextBox { Text = start };
        head.Children.Add(roots);
        var opts = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var mask = new TextBox { Text = "*", Width = 180, Margin = new Thickness(0, 0, 16, 0), ToolTip = "Dateimaske" };
        var name = new CheckBox { Content = "Gleicher Name", Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        var size = new CheckBox { Content = "Gleiche Größe", IsChecked = true, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        var content = new CheckBox { Content = "Gleicher Inhalt (Prüfsumme)", IsChecked = true, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        opts.Children.Add(mask);
        opts.Children.Add(name);
        opts.Children.Add(size);
        opts.Children.Add(content);
        head.Children.Add(opts);

        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 10) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        buttons.Children.Add(Btn("Suchen", async (_, _) =>
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            _status.Text = "Suche läuft …";
            try
            {
                // The root text is split at ';' and trimmed, and folders that do not exist are
                // dropped without notice. Progress posts its text back to the UI thread it was
                // created on, so the status line can be set from the search.
                var groups = await DuplicateFinder.FindAsync(new DuplicateOptions
                {
                    Roots = roots.Text.Split(';').Select(r => r.Trim()).Where(Directory.Exists).ToList(),
                    Mask = mask.Text, SameName = name.IsChecked == true,
                    SameSize = size.IsChecked == true, SameContent = content.IsChecked == true,
                }, new Progress<string>(s => _status.Text = s), _cts.Token);
                // Groups are flattened into one row list with a 1-based label. For example, a
                // second group of three files adds three rows labelled "Gruppe 2".
                var rows = new List<Row>();
                var gi = 0;
                foreach (var g in groups)
                {
                    gi++;
                    foreach (var f in g) rows.Add(new Row { Entry = f, Group = $"Gruppe {gi}" });
                }
                _list.ItemsSource = rows;
                // Reclaimable space counts every file but one per group at the size of that
                // group's first file. A group of three 10 MB files adds 20 MB.
                var waste = groups.Sum(x => x[0].Size * (x.Count - 1));
                _status.Text = $"{groups.Count} Gruppen · {rows.Count} Dateien · {SizeFormat.Short(waste)} durch Duplikate belegt";
            }
            catch (OperationCanceledException) { _status.Text = "Abgebrochen"; }
        }));
        buttons.Children.Add(Btn("Abbrechen", (_, _) => _cts?.Cancel(), false));
        buttons.Children.Add(Btn("Alle außer der ersten je Gruppe markieren", (_, _) =>
        {
            // Marking does nothing before a search has filled the list.
            var rows = _list.ItemsSource as List<Row>;
            if (rows == null) return;
            _list.SelectedItems.Clear();
            // GroupBy keeps list order inside each group. So the first listed row of every group
            // stays unmarked and all later rows are selected.
            foreach (var g in rows.GroupBy(r => r.Group))
                foreach (var r in g.Skip(1)) _list.SelectedItems.Add(r);
        }, false));
        buttons.Children.Add(Btn("Auswahl in den Papierkorb", async (_, _) =>
        {
            var sel = _list.SelectedItems.Cast<Row>().ToList();
            if (sel.Count == 0) return;
            if (MessageDialog.Show(this, "Löschen", $"{sel.Count} Datei(en) in den Papierkorb verschieben?",
                MessageBoxButton.YesNo, DialogIcon.Question) != MessageBoxResult.Yes) return;
            // All selected paths go to the shell in one call, with this window's handle as owner.
            await ShellNative.RecycleAsync(sel.Select(r => r.Entry.FullPath).ToList(), new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // Only rows whose file still exists stay listed, so anything the shell did not move
            // remains visible.
            _list.ItemsSource = ((List<Row>)_list.ItemsSource).Where(r => File.Exists(r.Entry.FullPath)).ToList();
        }, false));
        bar.Children.Add(buttons);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        bar.Children.Add(_status);
        head.Children.Add(bar);

        // `_list` is created after the button handlers that use it. Those handlers run only on
        // click, after construction has finished. The binding names match the Row properties.
        _list = MakeGrid(("Gruppe", "Group", 90), ("Name", "Name", 240), ("Ordner", "Folder", 420), ("Größe", "Size", 90), ("Datum", "Date", 130));
        // Double-click hands the file's full path to the main window, which navigates to it.
        _list.MouseDoubleClick += async (_, _) => { if (_list.SelectedItem is Row r) await _main.GoToFile(r.Entry.FullPath); };

        var top = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        top.Children.Add(head);
        top.Children.Add(Card(_list));
        Content = top;
        // Closing the window stops a search that is still running.
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Wraps a FileEntry for the columns, adding the group label and display text for folder, size
    /// and date.
    /// </summary>
    private sealed class Row
    {
        public required FileEntry Entry { get; init; }
        public required string Group { get; init; }
        public string Name => Entry.Name;
        public string Folder => Path.GetDirectoryName(Entry.FullPath) ?? "";
        public string Size => SizeFormat.Short(Entry.Size);
        public string Date => Entry.DateText;
    }
}
