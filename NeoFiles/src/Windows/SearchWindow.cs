/* Such-Fenster: findet Dateien per Name oder Inhalt, auch in Archiven. */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NeoFiles.Core.Model;
using NeoFiles.Core.Search;

namespace NeoFiles.Windows;

public sealed class SearchWindow : ToolWindow
{
    /// <summary>
    /// The owning main window; its settings hold the name history, and it provides the panel feed
    /// and the navigation to a file.
    /// </summary>
    private readonly MainWindow _main;
    private readonly ListView _list;
    /// <summary>
    /// Bound to the result list. Start clears it and then fills it in batches while a search runs.
    /// </summary>
    private readonly ObservableCollection<FileEntry> _results = new();
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// There is one source per search run. Start replaces it, and the cancel button and closing the
    /// window both cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly Button _start;
    private readonly ComboBox _roots, _name, _text, _encoding;
    private readonly CheckBox _nameRegex, _case, _word, _textRegex, _negate, _archives, _hidden, _onlyFiles, _onlyFolders;
    private readonly TextBox _minSize, _maxSize, _after, _before, _depth;

    /// <summary>
    /// Builds a two-column options grid with an 18-pixel gap, a button bar with the status text,
    /// and the result list below them.
    /// </summary>
    public SearchWindow(MainWindow main, string startDir) : base("Dateien suchen", 1100, 820)
    {
        _main = main;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel();
        left.Children.Add(Label("Suchen in (mehrere Ordner mit ; trennen)", "TextDim"));
        _roots = new ComboBox
        {
            IsEditable = true,
            Text = startDir,
            ItemsSource = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name).Prepend(startDir).Distinct().ToList(),
        };
        left.Children.Add(_roots);
        left.Children.Add(Label("Dateiname (Maske wie *.pdf;*.docx | *.tmp)", "TextDim"));
        // This is the same list object as in the settings, so Start's reordering of it shows up
        // here and is kept in the settings.
        _name = new ComboBox { IsEditable = true, Text = "*", ItemsSource = main.Settings.SearchHistory };
        left.Children.Add(_name);
        _nameRegex = new CheckBox { Content = "Regulärer Ausdruck für den Namen", Margin = new Thickness(0, 6, 0, 0) };
        left.Children.Add(_nameRegex);
        left.Children.Add(Label("Enthält Text", "TextDim"));
        _text = new ComboBox { IsEditable = true };
        left.Children.Add(_text);
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        _case = new CheckBox { Content = "Groß/klein", Margin = new Thickness(0, 0, 12, 0) };
        _word = new CheckBox { Content = "Ganzes Wort", Margin = new Thickness(0, 0, 12, 0) };
        _textRegex = new CheckBox { Content = "Regex", Margin = new Thickness(0, 0, 12, 0) };
        _negate = new CheckBox { Content = "Enthält NICHT" };
        row.Children.Add(_case); row.Children.Add(_word); row.Children.Add(_textRegex); row.Children.Add(_negate);
        left.Children.Add(row);
        left.Children.Add(Label("Kodierung", "TextDim"));
        _encoding = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        // The order of these entries matters: Start maps SelectedIndex 1 to UTF-8, 2 to ANSI and 3
        // to UTF-16, and any other index to null, which means automatic detection.
        foreach (string e in new[] { "Automatisch (UTF-8, UTF-16, ANSI)", "UTF-8", "ANSI (1252)", "UTF-16" }) _encoding.Items.Add(e);
        _encoding.SelectedIndex = 0;
        left.Children.Add(_encoding);

        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        var sizeRow = new UniformGridRow();
        _minSize = sizeRow.Add("Größe mindestens (z. B. 10 MB)");
        _maxSize = sizeRow.Add("Größe höchstens");
        right.Children.Add(sizeRow);
        var dateRow = new UniformGridRow();
        _after = dateRow.Add("Geändert ab (TT.MM.JJJJ)");
        _before = dateRow.Add("Geändert bis");
        right.Children.Add(dateRow);
        var depthRow = new UniformGridRow();
        _depth = depthRow.Add("Ordnertiefe (leer = alle)");
        right.Children.Add(depthRow);
        _archives = new CheckBox { Content = "Auch in Archiven suchen (ZIP, 7z, RAR, TAR …)", Margin = new Thickness(0, 10, 0, 0) };
        _hidden = new CheckBox { Content = "Versteckte und Systemdateien durchsuchen", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        _onlyFiles = new CheckBox { Content = "Nur Dateien", Margin = new Thickness(0, 6, 0, 0) };
        _onlyFolders = new CheckBox { Content = "Nur Ordner", Margin = new Thickness(0, 6, 0, 0) };
        right.Children.Add(_archives);
        right.Children.Add(_hidden);
        right.Children.Add(_onlyFiles);
        right.Children.Add(_onlyFolders);

        grid.Children.Add(left);
        grid.Children.Add(right);

        var bar = new DockPanel { Margin = new Thickness(0, 14, 0, 10) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        _start = Btn("Suchen", (_, _) => Start(), true);
        _start.IsDefault = true;
        buttons.Children.Add(_start);
        buttons.Children.Add(Btn("Abbrechen", (_, _) => _cts?.Cancel(), false));
        buttons.Children.Add(Btn("Ergebnisse ins Panel", (_, _) => Feed(), false));
        buttons.Children.Add(Btn("Gehe zu Datei", (_, _) => GoTo(), false));
        buttons.Children.Add(Btn("Anzeigen (F3)", (_, _) => View(), false));
        bar.Children.Add(buttons);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        bar.Children.Add(_status);

        _list = MakeGrid(("Name", nameof(FileEntry.Name), 260), ("Ordner", nameof(FileEntry.RelativeDirectory), 420),
                         ("Größe", nameof(FileEntry.SizeText), 110), ("Datum", nameof(FileEntry.DateText), 130));
        _list.ItemsSource = _results;
        _list.MouseDoubleClick += (_, _) => GoTo();
        // Return and F3 do the same as the "Gehe zu Datei" and "Anzeigen (F3)" buttons.
        _list.KeyDown += (_, e) => { if (e.Key == Key.Return) GoTo(); else if (e.Key == Key.F3) View(); };

        var body = new DockPanel();
        // Grid and bar are docked to the top, so the card added last fills the rest of the window.
        DockPanel.SetDock(grid, Dock.Top);
        DockPanel.SetDock(bar, Dock.Top);
        body.Children.Add(grid);
        body.Children.Add(bar);
        body.Children.Add(Card(_list));
        Content = body;
        Loaded += (_, _) => _name.Focus();
        // Stops a running search, so it does not keep reading files after the window is gone.
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>Eine einfache Zeile mit gleichbreiten Spalten.</summary>
    private sealed class UniformGridRow : System.Windows.Controls.Primitives.UniformGrid
    {
        /// <summary>
        /// Each Add call fills one of the two columns, so a row with a single Add, such as the
        /// depth row, leaves the right half empty.
        /// </summary>
        public UniformGridRow() { Columns = 2; }
        public TextBox Add(string label)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            cell.Children.Add(Label(label, "TextDim"));
            var box = new TextBox();
            cell.Children.Add(box);
            Children.Add(cell);
            return box;
        }
    }

    /// <summary>
    /// Cancels any earlier run, reads the form into SearchOptions, records the name pattern in the
    /// history, then streams hits into the list. Being async void, it catches its own errors and
    /// reports them in the status text.
    /// </summary>
    private async void Start()
    {
        // An earlier run that is still awaiting sees its token cancelled. Its loop ends with
        // OperationCanceledException and it reports its own hit count.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _results.Clear();
        List<string> roots;
        SearchOptions opt;
        try
        {
            // Only existing folders are kept. For example, "C:\a; ;X:\gone" yields just "C:\a" if
            // X:\gone does not exist.
            roots = _roots.Text.Split(';').Select(r => r.Trim()).Where(r => r.Length > 0 && Directory.Exists(r)).ToList();
            if (roots.Count == 0) { _status.Text = "Bitte einen vorhandenen Ordner angeben."; return; }
            // ParseSize and ParseDate throw FormatException on bad input. The catch below shows
            // that message and starts no search. Empty text means: name "*", no content filter, no
            // size or date limit. A depth that does not parse means int.MaxValue. Checking "Nur
            // Ordner" turns files off and "Nur Dateien" turns folders off, so checking both
            // excludes everything.
            opt = new SearchOptions
            {
                Roots = roots,
                NamePattern = _name.Text.Trim().Length == 0 ? "*" : _name.Text.Trim(),
                NameIsRegex = _nameRegex.IsChecked == true,
                ContainsText = _text.Text.Length > 0 ? _text.Text : null,
                TextMatchCase = _case.IsChecked == true,
                TextWholeWord = _word.IsChecked == true,
                TextIsRegex = _textRegex.IsChecked == true,
                TextNegate = _negate.IsChecked == true,
                TextEncoding = _encoding.SelectedIndex switch { 1 => System.Text.Encoding.UTF8, 2 => NeoFiles.Core.Tools.TextEncodingDetector.Ansi, 3 => System.Text.Encoding.Unicode, _ => null },
                MinSize = ParseSize(_minSize.Text),
                MaxSize = ParseSize(_maxSize.Text),
                ModifiedAfter = ParseDate(_after.Text, false),
                ModifiedBefore = ParseDate(_before.Text, true),
                MaxDepth = int.TryParse(_depth.Text, out int d) ? d : int.MaxValue,
                SearchInArchives = _archives.IsChecked == true,
                SearchHidden = _hidden.IsChecked == true,
                IncludeFiles = _onlyFolders.IsChecked != true,
                IncludeDirectories = _onlyFiles.IsChecked != true,
            };
        }
        catch (Exception ex) { _status.Text = "⚠ " + ex.Message; return; }

        // Most-recently-used list: the pattern moves to the front without duplicates. Once the
        // list grows past 20 entries, entry 20 is dropped, leaving 20.
        var hist = _main.Settings.SearchHistory;
        hist.Remove(opt.NamePattern);
        hist.Insert(0, opt.NamePattern);
        if (hist.Count > 20) hist.RemoveAt(20);

        _start.IsEnabled = false;
        var start = DateTime.Now;
        string current = "";
        // Every 200 ms the status shows the hit count and the latest path. Progress created on the
        // UI thread reports on that thread, so current is written there too.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) => _status.Text = $"{_results.Count:N0} Treffer · durchsuche {current}";
        timer.Start();
        try
        {
            var channel = FileSearch.Start(opt, new Progress<string>(p => current = p), token);
            var batch = new List<FileEntry>();
            var lastFlush = DateTime.Now;
            try
            {
                await foreach (var item in channel.ReadAllAsync(token))
                {
                    batch.Add(item);
                    // Adding hits at most once per 150 ms keeps the bound list from updating for
                    // every single file. Items that arrive later wait in the batch until the next
                    // item comes after the interval or the stream ends.
                    if ((DateTime.Now - lastFlush).TotalMilliseconds > 150)
                    {
                        foreach (var x in batch) _results.Add(x);
                        batch.Clear();
                        lastFlush = DateTime.Now;
                    }
                }
            }
            // This flushes whatever the last batch still holds, however the stream ends: normally,
            // cancelled or failed, before the status below or in the catches counts the hits.
            finally { foreach (var x in batch) _results.Add(x); }
            // Reached only when the stream ends normally. The time is the whole elapsed time since
            // Start, shown with one decimal.
            _status.Text = $"Fertig: {_results.Count:N0} Treffer in {(DateTime.Now - start).TotalSeconds:0.0} s";
        }
        catch (OperationCanceledException) { _status.Text = $"Abgebrochen – {_results.Count:N0} Treffer"; }
        catch (Exception ex) { _status.Text = "⚠ " + ex.Message; }
        finally
        {
            // Runs on every exit path, so the timer never overwrites the final status and the
            // start button is enabled again.
            timer.Stop();
            _start.IsEnabled = true;
        }
    }

    /// <summary>
    /// Hands a copy of the current hits to the main window. A later search that clears _results
    /// does not change what was fed.
    /// </summary>
    private void Feed()
    {
        if (_results.Count == 0) return;
        // Split always returns at least one element, so index 0 exists even for empty text. Only
        // the first folder serves as the base of the fed list.
        string root = _roots.Text.Split(';')[0].Trim();
        _main.FeedToPanel($"Suche „{_name.Text}“ ({_results.Count})", root, _results.ToList());
    }

    private async void GoTo()
    {
        if (_list.SelectedItem is FileEntry f) await _main.GoToFile(f.FullPath);
    }

    private void View()
    {
        // Only an existing file opens the viewer. It also gets every hit that is still an existing
        // file, in result order, and this window is set as its owner.
        if (_list.SelectedItem is FileEntry f && !f.IsDirectory && File.Exists(f.FullPath))
        {
            var lister = new ListerWindow(f.FullPath, _results.Where(r => !r.IsDirectory && File.Exists(r.FullPath)).Select(r => r.FullPath).ToList(), _main.Settings) { Owner = this };
            lister.Show();
        }
    }

    private static long? ParseSize(string s)
    {
        // Upper-casing and removing spaces make "1,5 mb" into "1,5MB". Only the suffixes GB, MB
        // and KB set a factor. A bare number or a trailing "B" counts as bytes.
        s = s.Trim().ToUpperInvariant().Replace(" ", "");
        if (s.Length == 0) return null;
        double mul = s.EndsWith("GB") ? 1024.0 * 1024 * 1024 : s.EndsWith("MB") ? 1024.0 * 1024 : s.EndsWith("KB") ? 1024.0 : 1;
        // TrimEnd strips the unit letters and German culture reads the comma as the decimal sign.
        // "1,5MB" becomes 1.5 × 1048576 = 1572864 bytes, and the cast drops any fraction.
        if (!double.TryParse(s.TrimEnd('B', 'K', 'M', 'G'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out double num)) throw new FormatException("Ungültige Größe: " + s);
        return (long)(num * mul);
    }

    private static DateTime? ParseDate(string s, bool end)
    {
        if (s.Trim().Length == 0) return null;
        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.AssumeLocal, out var time)) throw new FormatException("Ungültiges Datum: " + s);
        // For the upper bound, a date typed without a time becomes the last tick of that day, so
        // files changed at any time on that day still match. A date with an explicit time stays as
        // entered.
        return end && time.TimeOfDay == TimeSpan.Zero ? time.AddDays(1).AddTicks(-1) : time;
    }
}
