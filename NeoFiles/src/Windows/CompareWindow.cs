/*
 * Compares two files in a window and shows the result either as a status line or as a list with
 * one row per line. Run probes the first 8192 bytes of each file. If either probe looks binary,
 * BinaryCompare streams both files and reports only the first differing offset. Otherwise both
 * files are read as lines with a detected encoding, TextDiff.Compare yields DiffLine entries, and
 * each is wrapped in a Row for the code-built template to bind to. CountBlocks and Jump both treat
 * a block as consecutive non-Same rows, and both read _rows, which Run replaces on each
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeoFiles.Core.Tools;

namespace NeoFiles.Windows;

/// <summary>Side-by-side comparison of two text files with navigation between changed blocks.</summary>
public sealed class CompareWindow : ToolWindow
{
    /// <summary>
    /// Each brush is frozen by Frozen, which makes it unmodifiable, so one static instance can be
    /// shared by every row.
    /// </summary>
    private static readonly Brush Del = Frozen(Color.FromArgb(0x55, 0xFF, 0x4D, 0x6D));
    private static readonly Brush Ins = Frozen(Color.FromArgb(0x55, 0x2B, 0xFF, 0xA3));
    private static readonly Brush Chg = Frozen(Color.FromArgb(0x55, 0xFF, 0xC2, 0x4D));
    private static readonly Brush Gap = Frozen(Color.FromArgb(0x18, 0x80, 0x80, 0x80));

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private readonly string _a, _b;
    private readonly ListBox _list;
    private readonly TextBlock _status;
    private readonly CheckBox _ignoreCase, _ignoreWs;
    /// <summary>
    /// Run replaces the whole list rather than editing it, and sets it together with the ListBox's
    /// ItemsSource, so indexes used by Jump match the list's SelectedIndex.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Counts the runs, so a run that ends after a newer one has started drops its result.
    /// </summary>
    private int _run;

    /// <summary>
    /// The option bar and then the path header are docked to the top, and the list fills the rest.
    /// Comparing starts only once Loaded fires, and each click on either check box starts a new run
    /// with the changed options.
    /// </summary>
    public CompareWindow(string a, string b) : base("Dateien vergleichen", 1250, 820)
    {
        _a = a; _b = b;
        _list = new ListBox { BorderThickness = new Thickness(0) };
        _list.SetResourceReference(BackgroundProperty, "Bg0");
        _list.SetResourceReference(ForegroundProperty, "Text");
        _list.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _list.FontSize = 12.5;
        // UI virtualisieren: tausende Zeilen rendern nur die sichtbaren.
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        // With horizontal scrolling off, each row is as wide as the list, so the template's
        // ellipsis trimming cuts long lines instead of widening the row.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.ItemTemplate = BuildTemplate();
        _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var head = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        head.ColumnDefinitions.Add(new ColumnDefinition()); head.ColumnDefinitions.Add(new ColumnDefinition());
        var la = new TextBlock { Text = "◀ " + a, TextTrimming = TextTrimming.CharacterEllipsis };
        var lb = new TextBlock { Text = "▶ " + b, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) };
        la.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        lb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        Grid.SetColumn(lb, 1);
        head.Children.Add(la); head.Children.Add(lb);

        _ignoreCase = new CheckBox { Content = "Groß/klein ignorieren", Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        _ignoreWs = new CheckBox { Content = "Leerraum ignorieren", Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        _ignoreCase.Click += (_, _) => Run();
        _ignoreWs.Click += (_, _) => Run();

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var opts = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(opts, Dock.Right);
        opts.Children.Add(_ignoreCase);
        opts.Children.Add(_ignoreWs);
        opts.Children.Add(Btn("◀ Vorheriger Unterschied", (_, _) => Jump(-1), false));
        opts.Children.Add(Btn("Nächster Unterschied ▶", (_, _) => Jump(1), true));
        bar.Children.Add(opts);
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        bar.Children.Add(_status);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(head);
        root.Children.Add(Card(_list));
        Content = root;

        // The window's PreviewKeyDown sees these keys before the focused control does. F8 or N
        // jumps forward and F7 or P jumps back.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            else if (e.Key is Key.F8 or Key.N) Jump(1);
            else if (e.Key is Key.F7 or Key.P) Jump(-1);
        };
        Loaded += (_, _) => Run();
    }

    /// <summary>
    /// Adapts a DiffLine for binding: a missing number or text becomes an empty string, and tabs
    /// become four spaces so the monospaced columns line up.
    /// </summary>
    private sealed class Row
    {
        public required DiffLine Line { get; init; }
        public string LeftNo => Line.LeftNumber?.ToString() ?? "";
        public string Left => Line.Left?.Replace("\t", "    ") ?? "";
        public string RightNo => Line.RightNumber?.ToString() ?? "";
        public string Right => Line.Right?.Replace("\t", "    ") ?? "";
        /// <summary>
        /// An Inserted row has no left line, so its left side is shaded as a gap. A Deleted row's
        /// right side gets the same shading.
        /// </summary>
        public Brush LeftBg => Line.Kind switch
        {
            DiffKind.Deleted => Del, DiffKind.Changed => Chg, DiffKind.Inserted => Gap, _ => Brushes.Transparent
        };
        /// <summary>
        /// Mirror of LeftBg; Same rows, and any other kind, stay transparent.
        /// </summary>
        public Brush RightBg => Line.Kind switch
        {
            DiffKind.Inserted => Ins, DiffKind.Changed => Chg, DiffKind.Deleted => Gap, _ => Brushes.Transparent
        };
    }

    /// <summary>
    /// Four columns are built: 48 px number, star text, 48 px number, star text, so both text
    /// columns split the remaining width equally. Cell right-aligns number cells and fades them to
    /// 45% opacity, while text cells bind their Border background to LeftBg or RightBg.
    /// </summary>
    private static DataTemplate BuildTemplate()
    {
        var grid = new FrameworkElementFactory(typeof(Grid));
        foreach (var w in new[] { new GridLength(48), new GridLength(1, GridUnitType.Star), new GridLength(48), new GridLength(1, GridUnitType.Star) })
        {
            var cd = new FrameworkElementFactory(typeof(ColumnDefinition));
            cd.SetValue(ColumnDefinition.WidthProperty, w);
            grid.AppendChild(cd);
        }
        Cell(0, "LeftNo", null, true);
        Cell(1, "Left", "LeftBg", false);
        Cell(2, "RightNo", null, true);
        Cell(3, "Right", "RightBg", false);
        return new DataTemplate { VisualTree = grid };

        void Cell(int column, string text, string? bg, bool number)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Grid.ColumnProperty, column);
            if (bg is not null) border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(bg));
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(text));
            tb.SetValue(MarginProperty, new Thickness(number ? 0 : 6, 1, number ? 8 : 4, 1));
            tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            if (number) { tb.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right); tb.SetValue(OpacityProperty, 0.45); }
            border.AppendChild(tb);
            grid.AppendChild(border);
        }
    }

    private async void Run()
    {
        // The run number is taken before the first await, so the check after the text diff can
        // drop the result once a newer run has started.
        var run = ++_run;
        _status.Text = "Vergleiche …";
        try
        {
            // Binär ist grundsätzlich unvernünftig (zwei Materialisierungen ganzer Oktett-Reihen; bei mehreren GB bricht das mit OOM ab).
            var probe = ReadHead(_a, 8192);
            var probeB = ReadHead(_b, 8192);
            // Only these first 8192 bytes decide the mode; if either file looks binary, both are
            // compared byte by byte.
            if (TextEncodingDetector.LooksBinary(probe) || TextEncodingDetector.LooksBinary(probeB))
            {
                var (same, offset) = await Task.Run(() => BinaryCompare(_a, _b));
                _rows = [];
                _list.ItemsSource = null;
                _status.Text = same ? $"Die Dateien sind identisch ✓ (binärer Vergleich)"
                    : $"Binärdateien unterscheiden sich – erster Unterschied bei Offset 0x{offset:X} ({offset:N0}). Größen: {new FileInfo(_a).Length:N0} / {new FileInfo(_b).Length:N0} Bytes";
                return;
            }

            // The check box values are read here on the UI thread, and only the copied bools go
            // into the Task.Run lambda.
            var ic = _ignoreCase.IsChecked == true;
            var iw = _ignoreWs.IsChecked == true;
            var diff = await Task.Run(() =>
            {
                // The encoding is detected from at most the first 65536 bytes of the file, then
                // all lines are read with it.
                var la = File.ReadAllLines(_a, TextEncodingDetector.Detect(File.ReadAllBytes(_a).AsSpan(0, (int)Math.Min(65536, new FileInfo(_a).Length))));
                var lb = File.ReadAllLines(_b, TextEncodingDetector.Detect(File.ReadAllBytes(_b).AsSpan(0, (int)Math.Min(65536, new FileInfo(_b).Length))));
                return TextDiff.Compare(la, lb, ic, iw);
            });
            if (run != _run) return;
            _rows = diff.Select(d => new Row { Line = d }).ToList();
            _list.ItemsSource = _rows;
            var blocks = CountBlocks();
            _status.Text = blocks == 0 ? "Die Dateien sind inhaltlich identisch ✓"
                : $"{blocks} Unterschied(e) · {diff.Count(d => d.Kind == DiffKind.Changed)} geändert, {diff.Count(d => d.Kind == DiffKind.Deleted)} entfernt, {diff.Count(d => d.Kind == DiffKind.Inserted)} hinzugefügt";
            // Jump(1) selects the first block so the view opens at the first difference.
            if (blocks > 0) Jump(1);
        }
        catch (Exception ex) { _status.Text = "⚠ " + ex.Message; }
    }

    /// <summary>
    /// The buffer is sized min(max, length) and trimmed if fewer bytes arrive, so an empty file
    /// yields an empty array.
    /// </summary>
    private static byte[] ReadHead(string path, int max)
    {
        using var fs = File.OpenRead(path);
        var buf = new byte[(int)Math.Min(max, fs.Length)];
        var n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
        return n == buf.Length ? buf : buf[..n];
    }

    private int CountBlocks()
    {
        // A block is a run of consecutive rows that are not Same. For example, Same, Changed,
        // Inserted, Same, Deleted counts as 2.
        var n = 0; var inBlock = false;
        foreach (var r in _rows)
        {
            var changed = r.Line.Kind != DiffKind.Same;
            if (changed && !inBlock) n++;
            inBlock = changed;
        }
        return n;
    }

    private void Jump(int dir)
    {
        if (_rows.Count == 0) return;
        // With nothing selected, the start sits just outside the list: -1 going forward or Count
        // going back. Going forward, i is -1, so the loop below does not run and the first step
        // lands on row 0.
        var i = _list.SelectedIndex < 0 ? (dir > 0 ? -1 : _rows.Count) : _list.SelectedIndex;
        // aus aktuellem Block heraus
        while (i + dir >= 0 && i + dir < _rows.Count && i >= 0 && i < _rows.Count && _rows[i].Line.Kind != DiffKind.Same) i += dir;
        i += dir;
        while (i >= 0 && i < _rows.Count)
        {
            if (_rows[i].Line.Kind != DiffKind.Same)
            {
                // Blockanfang suchen
                if (dir < 0) while (i > 0 && _rows[i - 1].Line.Kind != DiffKind.Same) i--;
                _list.SelectedIndex = i;
                // Scrolling eight rows below and then three rows above the block start keeps some
                // context around it in view.
                _list.ScrollIntoView(_rows[Math.Min(_rows.Count - 1, i + 8)]);
                _list.ScrollIntoView(_rows[Math.Max(0, i - 3)]);
                return;
            }
            i += dir;
        }
    }

    /// <summary>Byte-weise über 64-KiB-Puffer – ohne die Dateien zu materialisieren.</summary>
    private static (bool Same, long Offset) BinaryCompare(string a, string b)
    {
        using var fa = File.OpenRead(a);
        using var fb = File.OpenRead(b);
        var ba = new byte[65536];
        var bb = new byte[65536];
        long off = 0;
        while (true)
        {
            var ca = fa.Read(ba, 0, ba.Length);
            var cb = fb.Read(bb, 0, bb.Length);
            var n = Math.Min(ca, cb);
            for (var i = 0; i < n; i++)
            {
                if (ba[i] != bb[i]) return (false, off + i);
            }
            if (ca != cb) return (false, off + n); // eine ist kürzer
            // Both reads returned zero bytes at the same time with no difference found, so the
            // files are equal.
            if (ca == 0) return (true, -1);
            off += n;
        }
    }
}
