/*
 * Shows one file at a time in a single host grid, as an image, media player, hex dump or text.
 * Auto mode picks the view from the extension, or from a binary check of the first 8 KB. Text up
 * to 8 MiB is read whole into a read-only TextBox. Larger text and hex go into a virtualizing
 * ListBox whose items source reads rows from the file on demand; text rows rely on a line-offset
 * index built on a background task. Load, ShowMessage and ShowFolder cancel the previous
 * background work through the shared _cts and release the previous rows before replacing the
 * host's content.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Tools;
using NeoFiles.Services;

namespace NeoFiles.Windows;

/// <summary>
/// Dateibetrachter für Bilder, Medien, Text und Hex. Große Textdateien und Hex
/// werden zeilenweise aus der Datei gelesen.
/// </summary>
public sealed class ViewerControl : Border
{
    private readonly AppSettings _settings;
    private readonly TextBox _text;
    private readonly ListBox _lines;
    /// <summary>
    /// Holds only the current view. Find and SelectedText check whether _text is among its children
    /// to tell the small-text view from the row views.
    /// </summary>
    private readonly Grid _host = new();
    /// <summary>
    /// Token source of the current view's background work. Cancelling it makes late results of an
    /// older size or index task drop out instead of overwriting a newer view.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Unloaded handler that closes the current MediaElement. It is kept so ShowMedia can unhook it
    /// before hooking the one for the next file.
    /// </summary>
    private RoutedEventHandler? _closeMedia;

    public string Info { get; private set; } = "";
    public event EventHandler? InfoChanged;

    public ViewerControl(AppSettings settings)
    {
        _settings = settings;
        // Resource references rather than fixed brushes, so the colours follow whatever brush the
        // Bg0 and Text resource keys resolve to, also after they are replaced.
        SetResourceReference(BackgroundProperty, "Bg0");

        _text = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, AcceptsTab = true,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8, 12, 8),
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
            FontSize = 13, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.NoWrap, IsUndoEnabled = false,
            VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        _text.SetResourceReference(BackgroundProperty, "Bg0");
        _text.SetResourceReference(Control.ForegroundProperty, "Text");
        _lines = new ListBox
        {
            BorderThickness = new Thickness(0),
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
            FontSize = 13,
            Padding = new Thickness(8, 4, 8, 4),
        };
        _lines.SetResourceReference(BackgroundProperty, "Bg0");
        _lines.SetResourceReference(Control.ForegroundProperty, "Text");
        // With virtualization and recycling, only the visible rows get containers. The row
        // source's indexer is therefore called only for rows on screen, even for millions of
        // lines.
        VirtualizingPanel.SetIsVirtualizing(_lines, true);
        VirtualizingPanel.SetVirtualizationMode(_lines, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(_lines, ScrollBarVisibility.Auto);

        // Rows get zero padding and a bare content template, so lines sit as tightly as in the
        // TextBox.
        var itemStyle = new Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Control.TemplateProperty, CreatePlainItemTemplate()));
        _lines.ItemContainerStyle = itemStyle;

        Child = _host;
    }

    private static ControlTemplate CreatePlainItemTemplate()
    {
        // A new template replaces the theme's ListBoxItem template entirely (including
        // hover/selection visuals); the minimal visual tree holds only the content.
        var template = new ControlTemplate(typeof(ListBoxItem));
        template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return template;
    }

    /// <summary>Zeigt eine Meldung statt einer Datei.</summary>
    public void ShowMessage(string message)
    {
        // Cancels pending work first, so a size or index result that is still running cannot
        // replace this message afterwards.
        _cts?.Cancel();
        ReleaseRows();
        _host.Children.Clear();
        var block = new TextBlock
        {
            Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        _host.Children.Add(block);
    }

    public void ShowFolder(FileEntry folder, bool local)
    {
        _cts?.Cancel();
        // The size placeholder appears at once. For a non-local folder it is immediately replaced
        // by the bare name, and no size is computed.
        ShowMessage($"📁 {folder.Name}\n\nGröße wird berechnet …");
        if (!local)
        {
            ShowMessage($"📁 {folder.Name}");
            return;
        }
        // A local token source captured by the closures still identifies this request after _cts
        // has been replaced by a later view.
        var cts = new CancellationTokenSource();
        _cts = cts;
        Task.Run(() => LocalLister.DirectorySize(folder.FullPath, cts.Token), cts.Token)
            .ContinueWith(t =>
            {
                // The result is dropped if this request was cancelled or the size walk faulted or
                // was cancelled. Because the continuation runs on the thread pool, the message is
                // shown through the dispatcher.
                if (cts.IsCancellationRequested || t.IsFaulted || t.IsCanceled) return;
                var (bytes, files, folders) = t.Result;
                Dispatcher.Invoke(() => ShowMessage(
                    $"📁 {folder.Name}\n\n{SizeFormat.Short(bytes)}  ({SizeFormat.Bytes(bytes)} Bytes)\n" +
                    $"{files:N0} Dateien · {folders:N0} Ordner\n\nGeändert: {folder.DateText}"));
            }, TaskScheduler.Default);
    }

    public string FilePath { get; private set; }
    /// <summary>
    /// Mode is what the caller asked for (Auto or forced); ActualMode is what Load chose after
    /// resolving Auto.
    /// </summary>
    public ViewerMode Mode { get; private set; } = ViewerMode.Auto;
    public ViewerMode ActualMode { get; private set; }
    /// <summary>
    /// When set, it replaces encoding detection and also turns off byte-order-mark detection in the
    /// reader. It takes effect on the next Load.
    /// </summary>
    public Encoding? ForcedEncoding { get; set; }
    /// <summary>
    /// Only affects the small-text TextBox; the row list never wraps.
    /// </summary>
    public bool Wrap
    {
        get => _text.TextWrapping == TextWrapping.Wrap;
        set => _text.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    /// <summary>Zeigt die Datei mit gegebenem (ggf. erzwungenem) Modus an.</summary>
    public void Load(string path, ViewerMode mode = ViewerMode.Auto)
    {
        // The old source is cancelled so its index task stops and its continuation ignores its
        // results; every load gets a fresh one.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // Set before anything can fail, so FilePath and Mode name the requested file even when the
        // error message is shown.
        FilePath = path;
        Mode = mode;
        ReleaseRows();
        _host.Children.Clear();
        try
        {
            var info = new FileInfo(path);
            string ext = info.Extension.ToLowerInvariant();
            ViewerMode actual = mode;
            // The extension is checked before any bytes are read. For example, "photo.JPG"
            // lowercases to ".jpg" and becomes Image without opening the file. An unknown
            // extension becomes Hex if TextEncodingDetector.LooksBinary flags the first 8 KB, and
            // Text otherwise.
            if (actual == ViewerMode.Auto)
            {
                if (ImageExt.Contains(ext)) actual = ViewerMode.Image;
                else if (MediaExt.Contains(ext)) actual = ViewerMode.Media;
                else actual = TextEncodingDetector.LooksBinary(ReadHead(path, 8192))
                    ? ViewerMode.Hex : ViewerMode.Text;
            }
            ActualMode = actual;

            switch (actual)
            {
                case ViewerMode.Image: ShowImage(path); break;
                case ViewerMode.Media: ShowMedia(path); break;
                case ViewerMode.Hex: ShowHex(path, info.Length); break;
                default: ShowText(path, info.Length); break;
            }
        }
        catch (Exception ex)
        {
            // Only errors raised synchronously land here, such as an unreadable file or an
            // undecodable image; failures of the background line index are shown by ShowText.
            ShowMessage("Datei kann nicht angezeigt werden:\n" + ex.Message);
            // Clears the previous file's status, which would otherwise still be shown beside the
            // error.
            SetInfo("");
        }
    }

    /// <summary>
    /// Closes the file that the text or hex rows of the previous view read from. The list lets go
    /// of them first, so no row is read again after that.
    /// </summary>
    private void ReleaseRows()
    {
        var rows = _lines.ItemsSource as IDisposable;
        _lines.ItemsSource = null;
        rows?.Dispose();
    }

    /// <summary>
    /// Listeners are notified on every call, including when the info is cleared to empty.
    /// </summary>
    private void SetInfo(string info)
    {
        Info = info;
        InfoChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matched against the lowercased extension, so entries must be lowercase and include the
    /// leading dot.
    /// </summary>
    private static readonly string[] ImageExt = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico", ".webp", ".jfif", ".heic"];
    private static readonly string[] MediaExt = [".mp3", ".wav", ".wma", ".m4a", ".aac", ".flac", ".mp4", ".wmv", ".avi", ".mov", ".mkv", ".m4v", ".mpg", ".mpeg"];

    /// <summary>
    /// The buffer is sized to the smaller of count and the file length, so a 100-byte file yields
    /// at most 100 bytes; it is then trimmed to what the single Read returned. The share flags
    /// allow reading files that are open elsewhere for writing or deletion.
    /// </summary>
    private static byte[] ReadHead(string path, int count)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var buf = new byte[Math.Min(count, fs.Length)];
        int n = fs.Read(buf, 0, buf.Length);
        return buf[..n];
    }

    /// <summary>
    /// 8 MiB (8,388,608 bytes). A file of up to this length is read whole into the TextBox;
    /// anything longer goes to the line-indexed row list.
    /// </summary>
    private const long SmallTextLimit = 8L * 1024 * 1024;

    private void ShowText(string path, long length)
    {
        // Detection looks at the first 64 KB unless an encoding is forced.
        var enc = ForcedEncoding ?? TextEncodingDetector.Detect(ReadHead(path, 64 * 1024));
        if (length <= SmallTextLimit)
        {
            string text;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sr = new StreamReader(fs, enc, detectEncodingFromByteOrderMarks: ForcedEncoding == null))
                text = sr.ReadToEnd();
            _text.Text = text;
            _text.ScrollToHome();
            _host.Children.Add(_text);
            // Counts line feeds plus one. An empty file reports 1 line, and "abc\n" reports 2
            // because the empty text after the last feed counts.
            int lines = 1;
            foreach (char c in text) if (c == '\n') lines++;
            SetInfo($"Text · {enc.WebName.ToUpperInvariant()} · {lines:N0} Zeilen · {SizeFormat.Short(length)}");
            return;
        }

        var rows = new TextRows(path, enc);
        _lines.ItemsSource = rows;
        _host.Children.Add(_lines);
        SetInfo($"Text · {enc.WebName.ToUpperInvariant()} · {SizeFormat.Short(length)} · Zeilen werden gezählt …");

        // This load's own token source. Both the progress callbacks and the completion check it,
        // so a later Load silences them even though _cts then points to another source.
        var cts = _cts!;
        // Progress callbacks republish the lines indexed so far, so the list grows while indexing
        // continues. The count passed in is not used.
        Task.Run(() => rows.BuildIndex(cts.Token, n =>
            Dispatcher.BeginInvoke(() => { if (!cts.IsCancellationRequested) rows.Publish(); })), cts.Token)
            .ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                // A cancelled load returns before touching anything, which leaves the newer view
                // alone; a cancelled task also lands here, with no exception.
                if (cts.IsCancellationRequested) return;
                if (t.Exception is { } ex)
                {
                    // The task's failure arrives wrapped in an AggregateException; the inner
                    // exception carries the error the indexer threw.
                    ShowMessage("Datei kann nicht angezeigt werden:\n" + ex.InnerException!.Message);
                    SetInfo("");
                    return;
                }
                // The final publish makes every indexed line visible. "(gekürzt)" is appended when
                // indexing stopped at the line cap.
                rows.Publish();
                SetInfo($"Text · {enc.WebName.ToUpperInvariant()} · {rows.Count:N0} Zeilen · " +
                        $"{SizeFormat.Short(length)}{(rows.Truncated ? " (gekürzt)" : "")}");
            }));
    }

    /// <summary>
    /// Exposes a text file as a read-only list of lines by storing the byte offset where each line
    /// starts. The ListBox sees only the published count and reads each line from disk when it is
    /// shown. BuildIndex appends offsets on a worker thread while the UI reads them, so _offsets is
    /// read and written only under its own lock.
    /// </summary>
    private sealed class TextRows : IList, INotifyCollectionChanged, IDisposable
    {
        private readonly string _path;
        private readonly Encoding _enc;
        /// <summary>
        /// Starts with 0, the first line's start, so even an empty file has one (empty) row.
        /// </summary>
        private readonly List<long> _offsets = [0];
        /// <summary>
        /// Lags behind _offsets until Publish runs. Count therefore never changes without a
        /// following Reset notification.
        /// </summary>
        private int _published;
        private long _length;
        private FileStream? _fs;
        public bool Truncated { get; private set; }
        /// <summary>
        /// Checked after each buffer is added, so the stored count can exceed the cap by up to one
        /// buffer's worth of lines.
        /// </summary>
        private const int MaxLines = 20_000_000;

        public TextRows(string path, Encoding enc) { _path = path; _enc = enc; }

        public void BuildIndex(CancellationToken ct, Action<int> progress)
        {
            // One forward pass with a 1 MiB buffer, opened with SequentialScan.
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
            // The length at the start of indexing serves as the end offset of the last line.
            _length = fs.Length;
            var buf = new byte[1 << 20];
            long pos = 0;
            int n, tick = 0;
            // UnicodeEncoding means UTF-16. Little-endian puts the 0x0A byte first, at an even
            // offset, and the next line starts 2 bytes past it: a line feed at byte 10 gives offset
            // 12. Big-endian (code page 1201) puts it second, at an odd offset, 1 byte before the
            // next line.
            bool utf16 = _enc is UnicodeEncoding;
            int lfParity = utf16 && _enc.CodePage == 1201 ? 1 : 0;
            // Offsets from one buffer are collected without the lock and added in one step, so the
            // UI thread waits for at most one AddRange.
            var local = new List<long>();
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                for (int i = 0; i < n; i++)
                {
                    if (buf[i] == 0x0A
                        // In UTF-16 a 0x0A byte at the other parity belongs to another
                        // code unit; only aligned line feeds end a line.
                        && (!utf16 || ((pos + i) & 1) == lfParity))
                        local.Add(pos + i + (utf16 ? 2 - lfParity : 1));
                }
                pos += n;
                lock (_offsets)
                {
                    _offsets.AddRange(local);
                    local.Clear();
                    // Stops indexing with Truncated set; the completion in ShowText still
                    // publishes the offsets gathered so far.
                    if (_offsets.Count > MaxLines) { Truncated = true; return; }
                }
                // Reports every 16 buffer reads, that is, roughly every 16 MiB.
                if (++tick % 16 == 0) progress(_offsets.Count);
            }
        }

        /// <summary>
        /// Copies the count under the lock and raises Reset, so the list rereads Count and its
        /// visible rows. It has to run on the UI thread, which both callers in ShowText arrange
        /// through the dispatcher.
        /// </summary>
        public void Publish()
        {
            lock (_offsets) _published = _offsets.Count;
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public object this[int index]
        {
            get
            {
                // A row's byte range runs from its offset to the next offset, or to _length for
                // the last row. An out-of-range index yields an empty string rather than an
                // exception.
                long start, end;
                lock (_offsets)
                {
                    if (index < 0 || index >= _offsets.Count) return "";
                    start = _offsets[index];
                    end = index + 1 < _offsets.Count ? _offsets[index + 1] : _length;
                }
                // At most 64 KB of a line is read, so a huge line with no line feeds is cut short
                // instead of being loaded whole.
                int len = (int)Math.Min(end - start, 64 * 1024);
                if (len <= 0) return "";
                // One stream is opened on the first row read and reused for every later row;
                // Dispose closes it.
                _fs ??= new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                var buf = new byte[len];
                _fs.Position = start;
                int n = _fs.Read(buf, 0, len);
                // The range still contains its own line break, so trimming CR and LF handles both
                // LF and CRLF endings. Tabs are shown as single spaces.
                return _enc.GetString(buf, 0, n).TrimEnd('\r', '\n').Replace('\t', ' ');
            }
            set => throw new NotSupportedException();
        }
        public int Count => _published;

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        /// <summary>
        /// Not fixed size, because Count grows with each Publish.
        /// </summary>
        public bool IsFixedSize => false;
        public bool IsReadOnly => true;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        public int Add(object value) => throw new NotSupportedException();

        public void Clear() => throw new NotSupportedException();

        /// <summary>
        /// Any value is reported as not found, so the list cannot map an item back to its row.
        /// </summary>
        public bool Contains(object? value) => false;

        public int IndexOf(object? value) => -1;

        public void Insert(int index, object value) => throw new NotSupportedException();

        public void Remove(object value) => throw new NotSupportedException();

        public void RemoveAt(int index) => throw new NotSupportedException();

        public void CopyTo(Array array, int index) { }

        public IEnumerator GetEnumerator()
        {
            // Enumerates only the published lines and reads each one from disk.
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        public void Dispose() => _fs?.Dispose();
    }

    /// <summary>
    /// Shows a file as rows of 16 bytes, read on demand. No index is needed, because row i starts
    /// at byte i × 16.
    /// </summary>
    private sealed class HexRows : IList, IDisposable
    {
        private readonly string _path;
        private readonly long _length;
        private FileStream? _fs;
        public HexRows(string path, long length) { _path = path; _length = length; }

        public object this[int index]
        {
            get
            {
                _fs ??= new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                var buf = new byte[16];
                // Multiplying as long keeps offsets past 2 GiB correct: row 200,000,000 starts at
                // byte 3,200,000,000, which does not fit in an int.
                _fs.Position = (long)index * 16;
                int n = _fs.Read(buf, 0, 16);
                var sb = new StringBuilder(80);
                // Each row is an 8-digit hex offset, then the 16 byte values with an extra gap
                // after the eighth, then the printable ASCII 32–126 as characters and every other
                // byte as a middle dot. For example, row 2 begins "00000020".
                sb.Append(((long)index * 16).ToString("X8")).Append("  ");
                for (int i = 0; i < 16; i++)
                    sb.Append(i < n ? buf[i].ToString("X2") : "  ").Append(i == 7 ? "  " : " ");
                sb.Append(' ');
                for (int i = 0; i < n; i++) sb.Append(buf[i] is >= 32 and < 127 ? (char)buf[i] : '·');
                return sb.ToString();
            }
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Rounds up to whole rows and caps at int.MaxValue. For example, a 17-byte file gives (17
        /// + 15) / 16 = 2 rows, the second holding a single byte.
        /// </summary>
        public int Count => (int)Math.Min(int.MaxValue, (_length + 15) / 16);

        public bool IsFixedSize => true;
        public bool IsReadOnly => true;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        public int Add(object value) => throw new NotSupportedException();

        public void Clear() => throw new NotSupportedException();

        public bool Contains(object? value) => false;

        public int IndexOf(object? value) => -1;

        public void Insert(int index, object value) => throw new NotSupportedException();

        public void Remove(object value) => throw new NotSupportedException();

        public void RemoveAt(int index) => throw new NotSupportedException();

        public void CopyTo(Array array, int index) { }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        public void Dispose() => _fs?.Dispose();
    }

    /// <summary>
    /// Needs no background work, since the row count follows from the length alone.
    /// </summary>
    private void ShowHex(string path, long length)
    {
        _lines.ItemsSource = new HexRows(path, length);
        _host.Children.Add(_lines);
        SetInfo("Hex · " + SizeFormat.Bytes(length) + " Bytes");
    }

    private void ShowImage(string path)
    {
        // With OnLoad caching, the image is fully decoded inside EndInit, so the stream can be
        // closed right after. Freezing makes the bitmap immutable.
        var bmp = new BitmapImage();
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = fs;
            bmp.EndInit();
        }
        bmp.Freeze();
        // DownOnly shrinks a large image to fit but never enlarges a small one beyond its pixel
        // size.
        var image = new Image
        {
            Source = bmp, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(10),
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        // checkerboard behind the image
        var checker = new DrawingBrush
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute,
            Drawing = new GeometryDrawing(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), null,
                Geometry.Parse("M0,0 H8 V8 H0Z M8,8 H16 V16 H8Z")),
        };
        // Each 16×16 tile holds two 8×8 squares of nearly transparent white, so transparent areas
        // of the image show a faint checkerboard.
        _host.Children.Add(new Border { Background = checker, Child = image });
        SetInfo($"Bild · {bmp.PixelWidth} × {bmp.PixelHeight} Pixel · {SizeFormat.Short(new FileInfo(path).Length)}");
    }

    private void ShowMedia(string path)
    {
        // With Manual, nothing plays until Play is called. With Close on unload, the media is
        // closed when the element leaves the tree.
        var media = new MediaElement
        {
            Source = new Uri(path), LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform,
        };
        var play = new Button { Content = "▶  Abspielen", Margin = new Thickness(0, 0, 6, 0) };
        var stop = new Button { Content = "■  Stopp" };
        // Shared by both button handlers for this file only. Stop resets it, so the next click
        // plays again.
        bool playing = false;
        play.Click += (_, _) =>
        {
            if (playing) { media.Pause(); play.Content = "▶  Abspielen"; }
            else { media.Play(); play.Content = "❚❚  Pause"; }
            playing = !playing;
        };
        stop.Click += (_, _) => { media.Stop(); playing = false; play.Content = "▶  Abspielen"; };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10) };
        bar.Children.Add(play); bar.Children.Add(stop);
        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        // The bar is added first and docked to the bottom, so the media, as the last child, fills
        // the remaining space.
        dock.Children.Add(bar);
        dock.Children.Add(media);
        _host.Children.Add(dock);
        // One handler for the media shown now; the one of an earlier file is removed.
        Unloaded -= _closeMedia;
        Unloaded += _closeMedia = (_, _) => media.Close();
        SetInfo("Medien · " + Path.GetFileName(path));
    }

    /// <summary>Sucht im Text nach einer Zeichenkette ab der aktuellen Position.</summary>
    public bool Find(string text, bool matchCase, bool forward = true)
    {
        // Ordinal comparisons, either case-sensitive or not; no culture rules apply.
        var comp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (_host.Children.Contains(_text)) // small file: in-memory search (wraps around)
        {
            // Forward search resumes past the current selection. With "ab" selected at 10, it
            // starts at 10 + 2 = 12; with no selection it starts one past the caret. Backward
            // search starts one character before the selection start.
            int idx = forward
                ? _text.Text.IndexOf(text, Math.Min(_text.SelectionStart + Math.Max(1, _text.SelectionLength), _text.Text.Length), comp)
                : (_text.SelectionStart - 1 < 0 ? -1 : _text.Text.LastIndexOf(text, _text.SelectionStart - 1, comp));
            // Nothing found in the chosen direction: it searches once more from the start, or from
            // the end, of the whole text.
            if (idx < 0) idx = forward ? _text.Text.IndexOf(text, 0, comp) : _text.Text.LastIndexOf(text, comp);
            if (idx < 0) return false;
            _text.Focus();
            _text.Select(idx, text.Length);
            int line = _text.GetLineIndexFromCharacterIndex(idx);
            // Scrolls so the hit has up to three lines of context above it.
            _text.ScrollToLine(Math.Max(0, line - 3));
            return true;
        }
        // large text / hex: scan rows from the selected position on (wraps around)
        if (_lines.ItemsSource is IList rows)
        {
            // With nothing selected, SelectedIndex is -1 and is treated as 0. A forward search
            // therefore starts at row 1 and reaches row 0 last.
            int start = Math.Max(0, _lines.SelectedIndex) + (forward ? 1 : -1);
            for (int i = 0; i < rows.Count; i++)
            {
                // Backward indexes wrap through a double modulo: with start -1 and 100 rows, ((-1
                // % 100) + 100) % 100 = 99. Every row checked is read from the file.
                int idx = forward ? (start + i) % rows.Count : ((start - i) % rows.Count + rows.Count) % rows.Count;
                if (rows[idx] is string s && s.Contains(text, comp))
                {
                    _lines.SelectedIndex = idx;
                    // The rows have no IndexOf, so ScrollIntoView cannot find a row: the list's
                    // scroll viewer, which counts in rows here, is moved to it instead.
                    ScrollViewerOf(_lines)?.ScrollToVerticalOffset(idx);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Depth-first search of the visual tree for the first ScrollViewer. It returns null when the
    /// list has no visual children yet.
    /// </summary>
    private static ScrollViewer? ScrollViewerOf(DependencyObject d)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            if (VisualTreeHelper.GetChild(d, i) is var child && (child as ScrollViewer ?? ScrollViewerOf(child)) is { } sv) return sv;
        return null;
    }

    /// <summary>
    /// In the small-text view this is the selection, or the whole text if nothing is selected. In
    /// the row views it is the selected row, or empty.
    /// </summary>
    public string SelectedText
    {
        get
        {
            if (_host.Children.Contains(_text))
                return _text.SelectionLength > 0 ? _text.SelectedText : _text.Text;
            return _lines.SelectedItem is string s ? s : "";
        }
    }

    public double ViewerFontSize
    {
        get => _text.FontSize;
        // Clamped to 7–40 and applied to both views; 50, for example, becomes 40.
        set
        {
            _text.FontSize = Math.Clamp(value, 7, 40);
            _lines.FontSize = _text.FontSize;
        }
    }
}
