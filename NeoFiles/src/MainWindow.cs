/*
 * Runs the two-panel file manager window: it builds the menu, bars and both panels, then sends
 * every user action through named commands to shared navigation and listing code. Each FilePanel
 * owns a list of Tab objects. Each Tab pairs a persisted TabState with an IFileSource, and the
 * panel's Current tab decides what is shown. Navigation goes from OpenLocationAsync to GoAsync to
 * LoadAsync, which is the only code that fills a list. Commands must be registered before the
 * layout is built, because the menu and function keys read their captions from the command table.
 * On closing, tab paths, window bounds and the split ratio are written back into Settings.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NeoFiles.Controls;
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Dialogs;
using NeoFiles.Services;
using NeoFiles.Windows;

namespace NeoFiles;

/// <summary>
/// The main window: two file panels with tabs, menu, toolbar, function-key bar, command line and
/// status lines. Every action is a command of <see cref="_commands"/> under an internal cm_ name,
/// which the menu, the keys and the user buttons all run.
/// </summary>
public sealed partial class MainWindow : NeonWindow
{
    /// <summary>
    /// Loaded once in the constructor. Panel states, command history and window placement are read
    /// from it here, and SaveState writes them back.
    /// </summary>
    public AppSettings Settings { get; }

    /// <summary>
    /// The two panels. Active and Other choose between them through _rightActive.
    /// </summary>
    private readonly FilePanel _left, _right;
    private readonly Grid _panels = new();
    /// <summary>
    /// Star widths of these two columns hold the split ratio. SaveState reads their actual widths
    /// back.
    /// </summary>
    private readonly ColumnDefinition _leftColumn = new(), _rightColumn = new();
    private readonly WrapPanel _toolbar = new() { Margin = new Thickness(6, 2, 6, 2) };
    private readonly WrapPanel _drives = new() { Margin = new Thickness(6, 2, 6, 2) };
    private readonly UniformGrid _functionKeys = new() { Rows = 1 };
    private readonly DockPanel _commandBar = new() { Margin = new Thickness(6, 2, 6, 2) };
    private readonly ComboBox _commandLine = new() { IsEditable = true };
    private readonly TextBlock _commandPrompt = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 3, 8, 3), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Maps a command name to its caption and action, ignoring case. Registering a name a second
    /// time replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, (string Caption, Action Run)> _commands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an exact key and modifier combination to a command name. Ctrl+Shift+R therefore does
    /// not find a Ctrl+R binding, and a later binding of the same combination replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<(Key, ModifierKeys), string> _keys = [];
    private bool _rightActive;
    /// <summary>
    /// Letters gathered by QuickSearch, and the time the last one was typed.
    /// </summary>
    private string _quickSearch = "";
    private DateTime _quickSearchAt;

    private FilePanel Active => _rightActive ? _right : _left;
    private FilePanel Other => _rightActive ? _left : _right;

    /// <summary>
    /// The order matters: settings and placement come first, then the panels and commands, then the
    /// layout that reads command captions, then tabs and view, and finally the command-line
    /// folders. Listing waits until Loaded.
    /// </summary>
    public MainWindow(string[] args)
    {
        Settings = AppSettings.Load();
        Title = "NeoFiles";
        Padding = new Thickness(0);
        // NaN leaves the placement to the system.
        if (!double.IsNaN(Settings.WindowLeft) && !double.IsNaN(Settings.WindowTop))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Settings.WindowLeft;
            Top = Settings.WindowTop;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = Settings.WindowWidth;
        Height = Settings.WindowHeight;
        // Left, Top, Width and Height are set before maximizing, so a restored window returns to
        // the saved bounds.
        if (Settings.WindowMaximized) WindowState = WindowState.Maximized;

        // Each panel keeps the PanelState object from the settings, so changes to its tabs land
        // directly in Settings.
        _left = new FilePanel(Settings.Left);
        _right = new FilePanel(Settings.Right);
        _rightActive = Settings.RightActive;
        // BuildLayout and BuildMenu look up captions with _commands[name], which would throw
        // KeyNotFoundException if the commands were not registered yet.
        RegisterCommands();
        Content = BuildLayout();
        // BuildPanel creates the tabs and sets Current, so ApplySettings then builds each list for
        // the view of its current tab.
        foreach (var p in new[] { _left, _right }) BuildPanel(p);
        ApplySettings();

        // args[0] / args[1] open in the left / right panel where they are existing folders.
        for (int i = 0; i < Math.Min(2, args.Length); i++)
            if (Directory.Exists(args[i]))
            {
                // Only the path of the tab that BuildPanel chose is replaced. For example, "C:\a
                // D:\b" puts C:\a on the left and D:\b on the right, while a file argument is
                // ignored.
                var p = i == 0 ? _left : _right;
                p.Current.State.Path = Path.GetFullPath(args[i]);
                p.Current.Source = LocalSource.Instance;
            }

        // A preview handler sees keys before the list or command line acts on them.
        PreviewKeyDown += OnPreviewKeyDown;
        Closing += (_, _) => SaveState();
        // Each tab's source is handed to ReleaseSource once the window is gone. The shared
        // LocalSource is skipped there.
        Closed += (_, _) => { foreach (var t in _left.Tabs.Concat(_right.Tabs)) ReleaseSource(t.Source, t); };
        Loaded += async (_, _) =>
        {
            // Sets the border highlight and the command prompt for the saved side before anything
            // is listed.
            SetActive(_rightActive);
            // Both panels are listed at the same time. The cursor gets focus only after both have
            // finished.
            await Task.WhenAll(LoadAsync(_left), LoadAsync(_right));
            FocusCursor(Active);
            StartupChecks();
        };
    }

    // ---------------------------------------------------------------- layout

    private UIElement BuildLayout()
    {
        // DockPanel lays out children in the order they are added. The grid of panels goes in
        // last, so it fills the remaining space. Among the bottom bars, the first one added sits
        // lowest: the status line, then the progress bar, the function keys and the command bar.
        var root = new DockPanel();
        var menu = BuildMenu();
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);
        foreach (var bar in new UIElement[] { _toolbar, _drives })
        {
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
        }

        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        DockPanel.SetDock(_progressBar, Dock.Bottom);
        root.Children.Add(_progressBar);
        // Six buttons run the same commands as their keys. Each caption is the key name followed
        // by the registered caption, for example "F5 " plus the cm_Copy caption.
        foreach (var (key, name) in new[] { ("F3", "cm_View"), ("F4", "cm_Edit"), ("F5", "cm_Copy"), ("F6", "cm_Move"), ("F7", "cm_NewFolder"), ("F8", "cm_Delete") })
        {
            // The button cannot take keyboard focus, so clicking it leaves focus in the file list.
            var b = new Button { Content = $"{key} {_commands[name].Caption}", Margin = new Thickness(1), Focusable = false };
            b.Click += (_, _) => RunCommand(name);
            _functionKeys.Children.Add(b);
        }
        DockPanel.SetDock(_functionKeys, Dock.Bottom);
        root.Children.Add(_functionKeys);
        _commandPrompt.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        // The combo box shows the settings' history list directly rather than a copy of it.
        _commandLine.ItemsSource = Settings.CommandHistory;
        DockPanel.SetDock(_commandPrompt, Dock.Left);
        _commandBar.Children.Add(_commandPrompt);
        _commandBar.Children.Add(_commandLine);
        DockPanel.SetDock(_commandBar, Dock.Bottom);
        root.Children.Add(_commandBar);

        _panels.ColumnDefinitions.Add(_leftColumn);
        // The 5-pixel middle column holds the splitter.
        _panels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        _panels.ColumnDefinitions.Add(_rightColumn);
        // The saved ratio is kept between 0.1 and 0.9, so neither panel can vanish. A ratio of
        // 0.95 becomes 0.9* on the left and 0.1* on the right; 0.6 gives 0.6* and 0.4*.
        var ratio = Math.Clamp(Settings.SplitRatio, 0.1, 0.9);
        _leftColumn.Width = new GridLength(ratio, GridUnitType.Star);
        _rightColumn.Width = new GridLength(1 - ratio, GridUnitType.Star);
        var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Focusable = false };
        splitter.SetResourceReference(BackgroundProperty, "Line");
        Grid.SetColumn(splitter, 1);
        // The left panel stays in column 0, which is the default.
        Grid.SetColumn(_right.Root, 2);
        _panels.Children.Add(_left.Root);
        _panels.Children.Add(splitter);
        _panels.Children.Add(_right.Root);
        root.Children.Add(_panels);
        return root;
    }

    private Menu BuildMenu()
    {
        var menu = new Menu();
        // Builds one top-level menu. A "-" adds a separator, and every other name becomes an item
        // with that command's caption that runs the command. A name that was never registered
        // throws.
        MenuItem Top(string header, params string[] names)
        {
            var item = new MenuItem { Header = header };
            foreach (var name in names)
            {
                if (name == "-") { item.Items.Add(new Separator()); continue; }
                var sub = new MenuItem { Header = _commands[name].Caption };
                sub.Click += (_, _) => RunCommand(name);
                item.Items.Add(sub);
            }
            menu.Items.Add(item);
            return item;
        }
        Top("Dateien", "cm_View", "cm_Edit", "cm_Copy", "cm_Move", "cm_Rename", "cm_NewFolder", "cm_Delete", "cm_DeleteNow", "-",
            "cm_ClipCopy", "cm_ClipCut", "cm_ClipPaste", "cm_Link", "-", "cm_Pack", "cm_Unpack", "cm_Split", "cm_Combine", "-",
            "cm_CreateChecksums", "cm_VerifyChecksums", "cm_Encode", "cm_Decode", "-", "cm_Exit");
        Top("Markieren", "cm_SelectMask", "cm_UnselectMask", "cm_SelectAll", "cm_InvertSelection");
        Top("Befehle", "cm_Search", "cm_Duplicates", "cm_CompareFiles", "cm_Sync", "cm_MultiRename", "cm_BranchView", "-",
            "cm_Hotlist", "cm_AddHotlist", "cm_EditHotlist", "-", "cm_Terminal", "cm_Refresh");
        Top("Netz", "cm_Connect", "cm_NewConnection", "cm_Disconnect");
        Top("Ansicht", "cm_ThemeNeon", "cm_ThemeDark", "-", "cm_ViewDetails", "cm_ViewThumbnails", "cm_QuickView", "-",
            "cm_NewTab", "cm_CloseTab", "cm_LockTab", "cm_SwitchPanel");
        Top("Konfiguration", "cm_Settings", "cm_ButtonBar");
        Top("Hilfe", "cm_CheckUpdate");
        return menu;
    }

    /// <summary>
    /// Colours come from resource references, so switching themes recolours existing panels.
    /// </summary>
    private void BuildPanel(FilePanel p)
    {
        p.Title.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        p.Status.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        p.Frame.SetResourceReference(Border.BackgroundProperty, "Bg1");
        p.List.SetResourceReference(StyleProperty, "GridList");
        VirtualizingPanel.SetIsVirtualizing(p.List, true);
        // The selected row is only the cursor. Marking is kept separately in FileEntry.IsMarked.
        p.List.SelectionMode = SelectionMode.Single;
        // Header clicks bubble up to the list. Only headers whose Tag is a SortColumn, as set in
        // ApplyView, start a sort.
        p.List.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is GridViewColumnHeader { Tag: SortColumn column }) SortBy(p, column);
        }));
        p.List.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement finds a row only when the click hit one, so double-clicking the
            // scrollbar or header opens nothing.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(p.List, d) is ListViewItem) Open(p);
        };
        // Whichever list receives keyboard focus makes its panel the active one.
        p.List.GotKeyboardFocus += (_, _) => SetActive(p == _right);
        p.List.SelectionChanged += (_, _) => { if (p == Active) FollowQuickView(); };
        p.TabBar.SelectionChanged += async (_, e) =>
        {
            // SelectionChanged bubbles, so events from other selectors are ignored. The index
            // check also covers changes while tab items are being added or removed.
            if (e.OriginalSource != p.TabBar || p.TabBar.SelectedIndex < 0 || p.TabBar.SelectedIndex >= p.Tabs.Count) return;
            var tab = p.Tabs[p.TabBar.SelectedIndex];
            // GoAsync and BuildPanel set Current before they select the item. Returning here stops
            // the same tab from being loaded twice.
            if (tab == p.Current) return;
            p.Current = tab;
            p.State.Active = p.TabBar.SelectedIndex;
            await LoadAsync(p);
        };

        // A missing folder or an empty tab list starts at the user's profile folder.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty tab list gets one tab at the profile folder.
        if (p.State.Tabs.Count == 0) p.State.Tabs.Add(new TabState { Path = home });
        foreach (var state in p.State.Tabs)
        {
            // A saved path that does not exist on disk, such as one a remote tab was given in
            // SaveState, is replaced by the profile folder.
            if (!Directory.Exists(state.Path)) state.Path = home;
            // The tab is not selected here, so adding it raises no tab switch and no load.
            AddTab(p, state, select: false);
        }
        // The saved active index is clamped to the existing tabs. With 3 tabs, 5 becomes 2 and -1
        // becomes 0.
        p.Current = p.Tabs[Math.Clamp(p.State.Active, 0, p.Tabs.Count - 1)];
        // This raises SelectionChanged, but the handler returns because the tab is already
        // Current. Listing waits for Loaded.
        p.TabBar.SelectedIndex = p.Tabs.IndexOf(p.Current);
    }

    private void AddTab(FilePanel p, TabState state, bool select, IFileSource? source = null)
    {
        // Tabs and TabBar.Items are appended in step, so a tab bar index always points to the same
        // Tab. The SelectionChanged handler depends on this.
        var tab = new Tab(state) { Source = source ?? LocalSource.Instance };
        p.Tabs.Add(tab);
        p.TabBar.Items.Add(tab.Item);
        UpdateTabHeader(tab);
        // Selecting the item fires the tab switch handler, which makes the tab Current and loads
        // it.
        if (select) p.TabBar.SelectedItem = tab.Item;
    }

    private static void UpdateTabHeader(Tab tab)
    {
        // The header is the last path segment with trailing separators removed, so "C:\Users\"
        // becomes "Users". When that segment is empty, as for a drive root, the whole path is
        // shown.
        var name = tab.Source is ListSource list ? list.Title
            : Path.GetFileName(tab.State.Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : tab.State.Path;
        // A locked tab gets a lock sign in front of its name.
        tab.Item.Header = (tab.State.Locked ? "🔒 " : "") + name;
    }

    /// <summary>Shows or hides the bars and sets the row layout from the settings.</summary>
    private void ApplySettings()
    {
        _toolbar.Visibility = Settings.ShowToolbar ? Visibility.Visible : Visibility.Collapsed;
        _drives.Visibility = Settings.ShowDriveButtons ? Visibility.Visible : Visibility.Collapsed;
        _functionKeys.Visibility = Settings.ShowFunctionKeys ? Visibility.Visible : Visibility.Collapsed;
        _commandBar.Visibility = Settings.ShowCommandLine ? Visibility.Visible : Visibility.Collapsed;
        // BuildToolbar is called on every settings change, together with the drive buttons.
        BuildToolbar();
        _drives.Children.Clear();
        // Drive buttons are rebuilt from the drives that are ready. Drives whose IsReady is false,
        // such as an empty removable drive, get no button.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
        {
            var b = new Button { Content = drive.Name.TrimEnd('\\'), Margin = new Thickness(0, 0, 4, 0), Focusable = false, ToolTip = drive.VolumeLabel };
            var name = drive.Name;
            // The click opens the drive root in whichever panel is active at click time, not the
            // one active when the button was made.
            b.Click += async (_, _) => await OpenLocationAsync(Active, name);
            _drives.Children.Add(b);
        }
        foreach (var p in new[] { _left, _right }) ApplyView(p);
    }

    /// <summary>Columns or thumbnails for the panel's current tab, with the row style of the settings.</summary>
    private void ApplyView(FilePanel p)
    {
        // Records the view the list is built for. LoadAsync compares it with the tab's view to
        // decide whether to rebuild.
        p.ShownView = p.Current?.State.View;
        var row = new Style(typeof(ListViewItem));
        row.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("Text")));
        // Compact rows get no vertical padding and no minimum height. Otherwise rows have 2 pixels
        // of padding and are at least 22 pixels high.
        row.Setters.Add(new Setter(PaddingProperty, Settings.CompactRows ? new Thickness(2, 0, 2, 0) : new Thickness(2, 2, 2, 2)));
        row.Setters.Add(new Setter(MinHeightProperty, Settings.CompactRows ? 0.0 : 22.0));
        // Marked entries are drawn with the "Marked" brush in semibold. The trigger follows
        // IsMarked, so toggling a mark restyles the row without reloading.
        var marked = new DataTrigger { Binding = new Binding(nameof(FileEntry.IsMarked)), Value = true };
        marked.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("Marked")));
        marked.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
        row.Triggers.Add(marked);
        p.List.ItemContainerStyle = row;

        if (p.Current?.State.View == ViewMode.Thumbnails)
        {
            // Without a View the ListView uses ItemTemplate and ItemsPanel, which lets the cells
            // wrap.
            p.List.View = null;
            var panel = new FrameworkElementFactory(typeof(WrapPanel));
            p.List.ItemsPanel = new ItemsPanelTemplate(panel);
            // With horizontal scrolling off, the WrapPanel is limited to the visible width and
            // wraps its cells instead of laying them out in one long row.
            ScrollViewer.SetHorizontalScrollBarVisibility(p.List, ScrollBarVisibility.Disabled);
            var cell = new FrameworkElementFactory(typeof(StackPanel));
            cell.SetValue(WidthProperty, 110.0);
            cell.SetValue(MarginProperty, new Thickness(4));
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(HeightProperty, 80.0);
            // The image stays empty until LoadThumbnails sets FileEntry.Thumbnail.
            image.SetBinding(Image.SourceProperty, new Binding(nameof(FileEntry.Thumbnail)));
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding(nameof(FileEntry.DisplayName)));
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            cell.AppendChild(image);
            cell.AppendChild(name);
            p.List.ItemTemplate = new DataTemplate { VisualTree = cell };
            return;
        }
        // Switching back to details clears the template, panel and scrollbar setting left from the
        // thumbnail view.
        p.List.ItemTemplate = null;
        p.List.ClearValue(ItemsControl.ItemsPanelProperty);
        p.List.ClearValue(ScrollViewer.HorizontalScrollBarVisibilityProperty);
        var view = new GridView();
        // Each header carries its SortColumn in Tag, which the header click handler in BuildPanel
        // reads.
        void Column(string header, SortColumn sort, double width, BindingBase binding)
            => view.Columns.Add(new GridViewColumn
            {
                Header = new GridViewColumnHeader { Content = header, Tag = sort },
                Width = width, DisplayMemberBinding = binding,
            });
        Column("Name", SortColumn.Name, 300, new Binding(nameof(FileEntry.DisplayName)));
        Column("Erw.", SortColumn.Extension, 60, new Binding(nameof(FileEntry.Extension)));
        // With short sizes the raw Size goes through ShortSize; otherwise the entry's own SizeText
        // is shown.
        Column("Größe", SortColumn.Size, 100, Settings.SizeShort
            ? new Binding(nameof(FileEntry.Size)) { Converter = ShortSize.Instance }
            : new Binding(nameof(FileEntry.SizeText)));
        Column("Datum", SortColumn.Date, 120, new Binding(nameof(FileEntry.DateText)));
        Column("Attr.", SortColumn.Attributes, 50, new Binding(nameof(FileEntry.AttributeText)));
        p.List.View = view;
    }

    /// <summary>SizeFormat.Short for the size column; folders without a size keep "&lt;DIR&gt;".</summary>
    private sealed class ShortSize : IValueConverter
    {
        public static readonly ShortSize Instance = new();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is long size ? size < 0 ? "<DIR>" : SizeFormat.Short(size) : "";
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    private void SetActive(bool right)
    {
        _rightActive = right;
        foreach (var p in new[] { _left, _right })
            p.Frame.SetResourceReference(Border.BorderBrushProperty, p == Active ? "Accent" : "Line");
        // The prompt always shows the active panel's folder.
        _commandPrompt.Text = Active.Path + ">";
    }

    // ---------------------------------------------------------------- listing

    /// <summary>
    /// The one place that lists a panel: through its source, with "..", sorted, cursor on focus
    /// (a name) or kept on the entry it was on.
    /// </summary>
    private async Task LoadAsync(FilePanel p, string? focus = null)
    {
        // Cancelling the previous load and storing a new source means an older call that resumes
        // later sees its own token cancelled and returns without replacing newer results.
        p.Loading?.Cancel();
        var cts = p.Loading = new CancellationTokenSource();
        // The tab is captured before the await. A tab switch starts a new load, which cancels this
        // one.
        var tab = p.Current;
        // With no focus name, the cursor stays on the entry it was on, so a refresh does not move
        // it.
        focus ??= (p.List.SelectedItem as FileEntry)?.Name;
        // Columns are built again only when the tab's view differs, so their widths stay.
        if (p.ShownView != tab.State.View) ApplyView(p);
        try
        {
            var list = await tab.Source.ListAsync(tab.State.Path, Settings.ShowHidden, Settings.ShowSystem, cts.Token);
            if (cts.IsCancellationRequested) return;
            // Sorting happens before ".." is inserted, so ".." stays first whatever the order.
            list.Sort(new FileEntryComparer(tab.State.Sort, tab.State.Descending, Settings.NaturalSort));
            // GetParent gives null at the top of a source, and then no ".." is added.
            if (tab.Source.GetParent(tab.State.Path) is { } parent) list.Insert(0, FileEntry.Parent(parent));
            p.Entries = list;
            p.List.ItemsSource = list;
            // The name is matched ignoring case. If it is not found, the first entry (often "..")
            // takes the cursor; an empty list leaves no selection.
            var cursor = list.FirstOrDefault(e => string.Equals(e.Name, focus, StringComparison.OrdinalIgnoreCase)) ?? list.FirstOrDefault();
            p.List.SelectedItem = cursor;
            if (cursor is not null) p.List.ScrollIntoView(cursor);
            // Focus is taken back only if the list already had it, so the command line or another
            // control keeps focus. The call is deferred to Loaded priority so the row containers
            // exist when FocusCursor looks them up.
            if (p == Active && p.List.IsKeyboardFocusWithin)
                _ = Dispatcher.BeginInvoke(() => FocusCursor(p), System.Windows.Threading.DispatcherPriority.Loaded);
            if (tab.State.View == ViewMode.Thumbnails) LoadThumbnails(list, cts.Token);
            UpdateStatus(p);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // ".." stays, so the user can leave a folder that cannot be listed.
            p.Entries = tab.Source.GetParent(tab.State.Path) is { } parent ? [FileEntry.Parent(parent)] : [];
            p.List.ItemsSource = p.Entries;
            p.List.SelectedItem = p.Entries.FirstOrDefault();
            p.Status.Text = "⚠ " + ex.Message;
        }
        // The title is the list's title for a result list and the bare path for local and archive
        // tabs. Other sources show their DisplayName followed by the path.
        p.Title.Text = tab.Source switch
        {
            ListSource list => list.Title,
            LocalSource => tab.State.Path,
            ArchiveSource => tab.State.Path,
            _ => tab.Source.DisplayName + tab.State.Path,
        };
        UpdateTabHeader(tab);
        if (p == Active) _commandPrompt.Text = tab.State.Path + ">";
    }

    /// <summary>
    /// Compared with the lowercased FileEntry.Extension, without a leading dot.
    /// </summary>
    private static readonly string[] ImageExtensions = ["jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "ico", "webp"];

    /// <summary>Image files are decoded small in the background and shown through FileEntry.Thumbnail.</summary>
    private void LoadThumbnails(List<FileEntry> list, CancellationToken ct)
    {
        // Filtering runs on the UI thread. File.Exists keeps only entries with a path on disk, so
        // entries from non-local sources are skipped.
        var images = list.Where(e => !e.IsDirectory && ImageExtensions.Contains(e.Extension.ToLowerInvariant()) && File.Exists(e.FullPath)).ToList();
        Task.Run(() =>
        {
            foreach (var e in images)
            {
                // The token is checked before each image, so a newer LoadAsync stops the remaining
                // work after at most one more decode.
                if (ct.IsCancellationRequested) return;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit. DecodePixelWidth 100 decodes a
                    // small bitmap, and Freeze lets it be handed from this worker thread to the UI
                    // thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 100;
                    bmp.UriSource = new Uri(e.FullPath);
                    bmp.EndInit();
                    bmp.Freeze();
                    // The property is set on the dispatcher thread, where the binding expects it.
                    Dispatcher.BeginInvoke(() => e.Thumbnail = bmp);
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException) { }
            }
        }, ct);
    }

    /// <summary>
    /// The total excludes "..". The size sums marked files only. For example, a marked folder plus
    /// files of 1000 and 3000 bytes reports 3 marked and SizeFormat.Short(4000).
    /// </summary>
    private void UpdateStatus(FilePanel p)
    {
        var marked = p.Marked;
        var files = p.Entries.Count(e => !e.IsDirectory);
        var dirs = p.Entries.Count(e => e.IsDirectory && !e.IsParent);
        p.Status.Text = $"{marked.Count} von {files + dirs} markiert · {SizeFormat.Short(marked.Where(e => !e.IsDirectory).Sum(e => e.Size))}";
    }

    private async Task ReloadBothAsync() => await Task.WhenAll(LoadAsync(_left), LoadAsync(_right));

    /// <summary>
    /// Clicking the sorted column again flips the direction, while a new column always starts
    /// ascending. Name ascending becomes descending, and a click on Size then gives Size ascending.
    /// </summary>
    private async void SortBy(FilePanel p, SortColumn column)
    {
        var state = p.Current.State;
        // Clicking the sorted column again reverses the order.
        if (state.Sort == column) state.Descending = !state.Descending;
        else { state.Sort = column; state.Descending = false; }
        await LoadAsync(p);
    }

    // ---------------------------------------------------------------- navigation

    /// <summary>
    /// Shows folder of source in the panel's current tab; a locked tab opens it in a new tab.
    /// A source no tab uses any more is disposed.
    /// </summary>
    private async Task GoAsync(FilePanel p, IFileSource source, string folder, string? focus = null)
    {
        var tab = p.Current;
        // A locked tab stays where it is unless the target is its own folder and source, which
        // reloads it in place.
        if (tab.State.Locked && !(source == tab.Source && folder == tab.State.Path))
        {
            // The new tab copies the locked tab's sort and view.
            var state = new TabState { Path = folder, Sort = tab.State.Sort, Descending = tab.State.Descending, View = tab.State.View };
            p.State.Tabs.Add(state);
            AddTab(p, state, select: false, source);
            // Current is set before the item is selected, so the tab switch handler returns early
            // and the only load is the one below.
            p.Current = p.Tabs[^1];
            p.TabBar.SelectedItem = p.Current.Item;
            p.State.Active = p.Tabs.Count - 1;
        }
        else
        {
            var old = tab.Source;
            tab.Source = source;
            tab.State.Path = folder;
            // The old source is released after the tab stops using it, so only other tabs can keep
            // it alive.
            if (old != source) ReleaseSource(old, null);
        }
        // Clearing the cursor stops LoadAsync from carrying the old folder's entry name into the
        // new folder as the focus.
        p.List.SelectedItem = null;
        await LoadAsync(p, focus);
    }

    /// <summary>Disposes a source that no tab (other than except) shows any more.</summary>
    private void ReleaseSource(IFileSource source, Tab? except)
    {
        // LocalSource is a shared instance and is never disposed.
        if (source is LocalSource) return;
        // A source still shown by any tab in either panel, other than except, is kept.
        if (_left.Tabs.Concat(_right.Tabs).Any(t => t != except && t.Source == source)) return;
        source.Dispose();
    }

    /// <summary>
    /// The one place that resolves a location to a source and folder: local or UNC folders,
    /// files (cursor on them), archives and paths inside them, and remote URLs.
    /// </summary>
    private async Task OpenLocationAsync(FilePanel p, string location, string? focus = null)
    {
        // Spaces and surrounding quotes are removed, so a pasted "\"C:\x y\"" opens C:\x y. An
        // empty result does nothing.
        location = location.Trim().Trim('"');
        if (location.Length == 0) return;
        try
        {
            // Only ftp, ftps and sftp URLs go to OpenRemoteUrlAsync. Other absolute URIs, such as
            // the file URI a drive path parses to, fall through to the disk checks.
            if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Scheme is "ftp" or "ftps" or "sftp")
            {
                await OpenRemoteUrlAsync(p, uri);
                return;
            }
            if (Directory.Exists(location))
            {
                await GoAsync(p, LocalSource.Instance, Path.GetFullPath(location), focus);
                return;
            }
            if (File.Exists(location))
            {
                // An archive is entered as a folder only when no focus was asked for. With a
                // focus, as from GoToFile, the folder that holds it is shown with the cursor on
                // it.
                if (ArchiveSource.IsArchiveFile(location) && focus is null)
                    await GoAsync(p, new ArchiveSource(location), Path.GetFullPath(location));
                else await GoAsync(p, LocalSource.Instance, Path.GetDirectoryName(Path.GetFullPath(location))!, Path.GetFileName(location));
                return;
            }
            // A path inside an archive: the longest prefix that is an archive file.
            for (var prefix = Path.GetDirectoryName(location); !string.IsNullOrEmpty(prefix); prefix = Path.GetDirectoryName(prefix))
            {
                if (!File.Exists(prefix)) continue;
                if (!ArchiveSource.IsArchiveFile(prefix)) break;
                // The archive already open in this panel is reused when its full path matches,
                // ignoring case.
                var archive = p.Source is ArchiveSource open && string.Equals(open.ArchivePath, Path.GetFullPath(prefix), StringComparison.OrdinalIgnoreCase)
                    ? open : new ArchiveSource(prefix);
                // The part after the prefix and its separator, "docs\x.txt" in that example, is
                // joined to the archive path with the archive's own Combine.
                var inner = archive.Combine(archive.ArchivePath, location[(prefix.Length + 1)..]);
                var parent = archive.GetParent(inner)!;
                // Listing the parent shows whether the inner path is a folder. A folder is
                // entered; anything else opens its parent with the cursor on its name.
                var isFolder = (await archive.ListAsync(parent, true, true, default))
                    .Any(e => e.IsDirectory && string.Equals(e.FullPath, inner, StringComparison.OrdinalIgnoreCase));
                if (isFolder) await GoAsync(p, archive, inner, focus);
                else await GoAsync(p, archive, parent, Path.GetFileName(inner));
                return;
            }
            MessageDialog.Show(this, "Ort öffnen", $"„{location}“ wurde nicht gefunden.", MessageBoxButton.OK, DialogIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
            or InvalidOperationException or SharpCompress.Common.SharpCompressException)
        {
            MessageDialog.Show(this, "Ort öffnen", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }
    }

    /// <summary>Enter / double-click: folders and archives open in the panel, files start with the shell.</summary>
    private async void Open(FilePanel p)
    {
        if (p.Focused is not { } e) return;
        var source = p.Source;
        if (e.IsParent || e.IsDirectory)
        {
            // ".." at an archive's root returns to the folder that holds it, cursor on the archive.
            if (e.IsParent && source is ArchiveSource archive && !e.FullPath.StartsWith(archive.ArchivePath, StringComparison.OrdinalIgnoreCase))
            {
                await GoAsync(p, LocalSource.Instance, e.FullPath, Path.GetFileName(archive.ArchivePath));
                return;
            }
            // Going up puts the cursor on the folder just left. Leaving C:\a\b through ".." shows
            // C:\a with the cursor on "b".
            var focus = e.IsParent ? Path.GetFileName(p.Path.TrimEnd(source.Separator)) : null;
            // Entering a folder from a result list continues on the local disk.
            await GoAsync(p, source is ListSource ? LocalSource.Instance : source, e.FullPath, focus);
            return;
        }
        // A local archive file is opened like a folder, through OpenLocationAsync with no focus.
        if (source.IsLocal && ArchiveSource.IsArchiveFile(e.FullPath))
        {
            await OpenLocationAsync(p, e.FullPath);
            return;
        }
        try
        {
            // A non-local entry first goes through FetchAsync, and the path it returns is started.
            var path = source.IsLocal ? e.FullPath : await FetchAsync(source, e);
            // UseShellExecute lets the shell choose the associated program. The working directory
            // is the file's folder.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            MessageDialog.Show(this, "Öffnen", ex.Message, MessageBoxButton.OK, DialogIcon.Error);
        }
    }

    /// <summary>Backspace: the parent folder; a result list or branch view is left for its home folder.</summary>
    private async void GoParent(FilePanel p)
    {
        // A result list has no ".."; Backspace returns to its Home, or to the profile folder when
        // Home is null.
        if (p.Source is ListSource list)
        {
            await GoAsync(p, LocalSource.Instance, list.Home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            return;
        }
        // With no ".." in the list, for example at a drive root, nothing happens.
        if (p.Entries.FirstOrDefault(e => e.IsParent) is { } parent)
        {
            p.List.SelectedItem = parent;
            Open(p);
        }
    }

    /// <summary>The active panel shows the folder that holds path, with the cursor on it.</summary>
    public async Task GoToFile(string path)
    {
        // Brings the window to the front before navigating.
        Activate();
        // A folder is shown from its parent, like a file.
        var parent = Path.GetDirectoryName(path);
        // A folder C:\a\b opens C:\a with the cursor on "b". A file C:\a\c.txt takes the file
        // branch of OpenLocationAsync because a focus is given, so it opens C:\a with the cursor
        // on c.txt.
        await OpenLocationAsync(Active, Directory.Exists(path) && parent is not null ? parent : path, Path.GetFileName(path));
        FocusCursor(Active);
    }

    /// <summary>The active panel shows a fixed list of entries, e.g. search results.</summary>
    public void FeedToPanel(string title, string root, List<FileEntry> entries)
    {
        // The load is not awaited. If the active tab is locked, GoAsync puts the list into a new
        // tab.
        _ = GoAsync(Active, ListSource.Fixed(title, root, entries), root);
        Activate();
    }

    // ---------------------------------------------------------------- keys

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and the real key in SystemKey. Alt+F4 is therefore
        // found as F4 with Alt, which is cm_Exit.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // The command line's editable part is a TextBox too, so it counts here.
        var inText = Keyboard.FocusedElement is TextBox;
        if (inText && _commandLine.IsKeyboardFocusWithin)
        {
            // Enter runs the command line and Escape clears it and returns to the list. Both are
            // handled before the text box sees them.
            if (key == Key.Return && mods == ModifierKeys.None) { RunCommandLine(); e.Handled = true; return; }
            if (key == Key.Escape) { _commandLine.Text = ""; Active.List.Focus(); e.Handled = true; return; }
        }
        // Typing and text editing keys belong to a focused text field.
        if (inText && !(key >= Key.F1 && key <= Key.F24) && mods is ModifierKeys.None or ModifierKeys.Shift) return;
        // The clipboard and select-all shortcuts edit the text rather than running panel commands.
        if (inText && mods == ModifierKeys.Control && key is Key.C or Key.X or Key.V or Key.A) return;
        // Plain keys such as Enter, Space or Backspace act on a panel only when a list has the focus.
        var inList = _left.List.IsKeyboardFocusWithin || _right.List.IsKeyboardFocusWithin;
        // Outside the lists, for example on the tab bar, only function keys and combinations with
        // Ctrl or Alt can run commands.
        if (!inList && !(key >= Key.F1 && key <= Key.F24) && mods is ModifierKeys.None or ModifierKeys.Shift) return;
        // Only an exact key and modifier match runs a command.
        if (_keys.TryGetValue((key, mods), out var name))
        {
            RunCommand(name);
            e.Handled = true;
            return;
        }
        // What is left is typing into a list with no modifier or only Shift.
        if (inText || !inList || mods is not (ModifierKeys.None or ModifierKeys.Shift)) return;
        var text = KeyChar(key, mods);
        if (text is null) return;
        // Letters either drive the quick search or start the command line. For the command line,
        // only the first letter passes through here, since the text box then has focus and
        // receives the next ones.
        if (Settings.QuickSearchLetters) QuickSearch(text);
        else if (Settings.ShowCommandLine)
        {
            _commandLine.Focus();
            _commandLine.Text += text;
            // PART_EditableTextBox is the text box inside an editable ComboBox. Its caret is moved
            // past the added letter.
            if (_commandLine.Template.FindName("PART_EditableTextBox", _commandLine) is TextBox box) box.CaretIndex = box.Text.Length;
        }
        // The key is handled even when neither option takes the letter, so the list does not also
        // react to it.
        e.Handled = true;
    }

    private static string? KeyChar(Key key, ModifierKeys mods)
    {
        // Letters map to a–z, and Shift gives capitals, so Key.C with Shift is "C".
        if (key is >= Key.A and <= Key.Z)
        {
            var c = (char)('a' + (key - Key.A));
            return (mods == ModifierKeys.Shift ? char.ToUpperInvariant(c) : c).ToString();
        }
        // Top-row digits count only without Shift, while numpad digits always count. Other keys
        // give null and are not typed.
        if (key is >= Key.D0 and <= Key.D9 && mods == ModifierKeys.None) return ((char)('0' + (key - Key.D0))).ToString();
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return ((char)('0' + (key - Key.NumPad0))).ToString();
        return key switch { Key.OemPeriod => ".", Key.OemMinus => mods == ModifierKeys.Shift ? "_" : "-", _ => null };
    }

    /// <summary>Letters typed within a second add up; the cursor goes to the first name starting with them.</summary>
    private void QuickSearch(string text)
    {
        // Letters less than a second apart are added together: "d" and then "o" after 0.4 s
        // searches "do", but after 1.5 s only "o".
        _quickSearch = (DateTime.Now - _quickSearchAt).TotalSeconds < 1 ? _quickSearch + text : text;
        _quickSearchAt = DateTime.Now;
        var p = Active;
        // ".." is skipped, and names are compared by prefix ignoring case in the current culture.
        // When nothing matches, the cursor stays and the buffer is kept.
        var hit = p.Entries.FirstOrDefault(e => !e.IsParent && e.Name.StartsWith(_quickSearch, StringComparison.CurrentCultureIgnoreCase));
        if (hit is null) return;
        p.List.SelectedItem = hit;
        p.List.ScrollIntoView(hit);
        FocusCursor(p);
        _status.Text = "Schnellsuche: " + _quickSearch;
    }

    /// <summary>Keyboard focus on the row under the cursor, so arrow keys continue from there.</summary>
    private static void FocusCursor(FilePanel p)
    {
        // A row that is virtualized out of view or not yet generated has no container. In that
        // case the list itself takes focus.
        if (p.List.SelectedItem is { } item && p.List.ItemContainerGenerator.ContainerFromItem(item) is ListViewItem row) row.Focus();
        else p.List.Focus();
    }

    private void MoveCursor(FilePanel p, int delta)
    {
        // The index is kept inside the list. With 10 entries, moving down from index 9 stays at 9,
        // and moving from no selection (-1) gives 0.
        var i = Math.Clamp(p.List.SelectedIndex + delta, 0, Math.Max(0, p.Entries.Count - 1));
        if (p.Entries.Count == 0) return;
        p.List.SelectedIndex = i;
        p.List.ScrollIntoView(p.List.SelectedItem);
        FocusCursor(p);
    }

    // ---------------------------------------------------------------- commands

    private void Cmd(string name, string caption, Action run, Key key = Key.None, ModifierKeys mods = ModifierKeys.None)
    {
        _commands[name] = (caption, run);
        // One key per call. A second key for the same command is written into _keys directly.
        if (key != Key.None) _keys[(key, mods)] = name;
    }

    /// <summary>Runs an internal command by its cm_ name (menu, keys, user buttons, command line).</summary>
    public bool RunCommand(string name)
    {
        // The name is trimmed and matched ignoring case. False tells the caller that no such
        // command exists.
        if (!_commands.TryGetValue(name.Trim(), out var command)) return false;
        command.Run();
        return true;
    }

    private void RegisterCommands()
    {
        Cmd("cm_Open", "Öffnen", () => Open(Active), Key.Return);
        Cmd("cm_GoParent", "Übergeordneter Ordner", () => GoParent(Active), Key.Back);
        // The panel that shows the quick view has no list to switch to.
        Cmd("cm_SwitchPanel", "Panel wechseln", () => { if (Other.QuickView is null) SetActive(!_rightActive); FocusCursor(Active); }, Key.Tab);
        // Toggles the mark on the cursor entry, updates the count and moves down one row, so
        // repeated presses mark a run of entries.
        Cmd("cm_Mark", "Markieren und weiter", () =>
        {
            if (Active.Focused is { } e) e.IsMarked = !e.IsMarked;
            UpdateStatus(Active);
            MoveCursor(Active, 1);
        }, Key.Insert);
        // Space is a second key for marking, added directly because Cmd takes only one key.
        _keys[(Key.Space, ModifierKeys.None)] = "cm_Mark";
        Cmd("cm_Refresh", "Neu einlesen", async () => await ReloadBothAsync(), Key.R, ModifierKeys.Control);
        Cmd("cm_NewTab", "Neuer Tab", () =>
        {
            var p = Active;
            // The new tab copies the current folder, sort and view and shares the same source
            // object. ReleaseSource therefore keeps that source until both tabs are gone.
            var state = new TabState { Path = p.Path, Sort = p.Current.State.Sort, Descending = p.Current.State.Descending, View = p.Current.State.View };
            p.State.Tabs.Add(state);
            AddTab(p, state, select: true, p.Source);
        }, Key.T, ModifierKeys.Control);
        Cmd("cm_CloseTab", "Tab schließen", () =>
        {
            var p = Active;
            // The last tab is never closed.
            if (p.Tabs.Count <= 1) return;
            var tab = p.Current;
            var index = p.Tabs.IndexOf(tab);
            // The tab is removed from Tabs, the saved state and the tab bar together, so their
            // indices stay aligned.
            p.Tabs.RemoveAt(index);
            p.State.Tabs.Remove(tab.State);
            p.TabBar.Items.Remove(tab.Item);
            // The tab is already out of Tabs, so null is enough as except.
            ReleaseSource(tab.Source, null);
            // Selecting the tab at the same index, or the new last one, fires the tab switch
            // handler, which loads it. Closing index 2 of 3 selects index 1.
            p.TabBar.SelectedIndex = Math.Min(index, p.Tabs.Count - 1);
        }, Key.W, ModifierKeys.Control);
        Cmd("cm_LockTab", "Tab sperren / freigeben", () =>
        {
            Active.Current.State.Locked = !Active.Current.State.Locked;
            UpdateTabHeader(Active.Current);
        });
        Cmd("cm_ViewDetails", "Details", () => SetView(ViewMode.Details));
        Cmd("cm_ViewThumbnails", "Miniaturen", () => SetView(ViewMode.Thumbnails));
        Cmd("cm_ThemeNeon", "Neon", () => SetTheme("Neon"));
        Cmd("cm_ThemeDark", "Dunkel", () => SetTheme("Dark"));
        Cmd("cm_Settings", "Einstellungen …", async () =>
        {
            // Nothing is saved or applied when the dialog is cancelled.
            if (!SettingsDialog.Show(this, Settings)) return;
            Settings.Save();
            ApplySettings();
            await ReloadBothAsync();
        });
        // Close raises Closing, so the state is saved as on any other exit.
        Cmd("cm_Exit", "Beenden", Close, Key.F4, ModifierKeys.Alt);
        RegisterFileCommands();
        RegisterToolCommands();
        RegisterRemoteCommands();
    }

    private async void SetView(ViewMode mode)
    {
        Active.Current.State.View = mode;
        // The tab's view now differs from ShownView, so LoadAsync rebuilds the list before
        // listing.
        await LoadAsync(Active);
    }

    private void SetTheme(string theme)
    {
        App.LoadTheme(theme);
        Settings.Theme = theme;
        Settings.Save();
    }

    // ---------------------------------------------------------------- closing

    /// <summary>Tabs, active tab and side, placement and split ratio go into the settings.</summary>
    private void SaveState()
    {
        foreach (var p in new[] { _left, _right })
        {
            // The saved tabs are put into the current tab order.
            p.State.Tabs = p.Tabs.Select(t => t.State).ToList();
            // Only folders on disk are restored: a list returns to its home folder, an archive to
            // the folder that holds it, a remote tab to the user's profile.
            foreach (var t in p.Tabs)
                t.State.Path = t.Source switch
                {
                    LocalSource => t.State.Path,
                    ListSource list => list.Home ?? "",
                    ArchiveSource archive => Path.GetDirectoryName(archive.ArchivePath) ?? "",
                    _ => "",
                };
            // A Current that is missing from Tabs would give -1, which becomes 0.
            p.State.Active = Math.Max(0, p.Tabs.IndexOf(p.Current));
        }
        Settings.RightActive = _rightActive;
        Settings.WindowMaximized = WindowState == WindowState.Maximized;
        // When maximized or minimized, RestoreBounds holds the normal-size bounds, so those are
        // saved instead of the screen area.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        Settings.WindowLeft = bounds.Left;
        Settings.WindowTop = bounds.Top;
        Settings.WindowWidth = bounds.Width;
        Settings.WindowHeight = bounds.Height;
        // The ratio is only written once the columns have a width. Widths of 600 and 400 save 0.6.
        var total = _leftColumn.ActualWidth + _rightColumn.ActualWidth;
        if (total > 0) Settings.SplitRatio = _leftColumn.ActualWidth / total;
        Settings.Save();
    }

    // ---------------------------------------------------------------- panel model

    /// <summary>One tab: its saved state and the source it shows.</summary>
    private sealed class Tab(TabState state)
    {
        /// <summary>
        /// The same object sits in PanelState.Tabs, so changing it changes what is saved.
        /// </summary>
        public TabState State { get; } = state;
        /// <summary>
        /// Replaced by GoAsync during navigation. ReleaseSource checks this property to decide
        /// whether a source is still in use.
        /// </summary>
        public IFileSource Source { get; set; } = LocalSource.Instance;
        public TabItem Item { get; } = new() { Focusable = false };
    }

    /// <summary>One file panel: tabs, title, list (or quick view) and status line.</summary>
    private sealed class FilePanel
    {
        /// <summary>
        /// The tab bar and title are docked at the top and the status line at the bottom. Body,
        /// which holds the list, fills the rest, and Frame is the outer border that SetActive
        /// colours.
        /// </summary>
        public FilePanel(PanelState state)
        {
            State = state;
            TabBar.Focusable = false;
            var dock = new DockPanel();
            foreach (var top in new UIElement[] { TabBar, Title })
            {
                DockPanel.SetDock(top, Dock.Top);
                dock.Children.Add(top);
            }
            Title.Margin = new Thickness(6, 4, 6, 4);
            Title.TextTrimming = TextTrimming.CharacterEllipsis;
            Status.Margin = new Thickness(6, 3, 6, 3);
            DockPanel.SetDock(Status, Dock.Bottom);
            dock.Children.Add(Status);
            Body.Content = List;
            dock.Children.Add(Body);
            Frame.Child = dock;
            Frame.BorderThickness = new Thickness(1);
            Root = Frame;
        }

        public PanelState State { get; }
        public List<Tab> Tabs { get; } = [];
        /// <summary>
        /// Set in BuildPanel. Until then it is null, and ApplyView checks for that.
        /// </summary>
        public Tab Current { get; set; } = null!;
        public TabControl TabBar { get; } = new();
        public ListView List { get; } = new();
        public TextBlock Title { get; } = new();
        public TextBlock Status { get; } = new();
        public ContentControl Body { get; } = new() { Focusable = false };
        public Border Frame { get; } = new();
        public UIElement Root { get; }
        /// <summary>
        /// Replaced on every load. Marked, Selection and QuickSearch read it.
        /// </summary>
        public List<FileEntry> Entries { get; set; } = [];
        /// <summary>
        /// The token source of the running LoadAsync, which the next load cancels.
        /// </summary>
        public CancellationTokenSource? Loading { get; set; }
        public ViewerControl? QuickView { get; set; }
        /// <summary>The view the list is built for.</summary>
        public ViewMode? ShownView { get; set; }

        public IFileSource Source => Current.Source;
        public string Path => Current.State.Path;
        public FileEntry? Focused => List.SelectedItem as FileEntry;
        /// <summary>
        /// Builds a new list each time it is read.
        /// </summary>
        public List<FileEntry> Marked => Entries.Where(e => e.IsMarked).ToList();
        /// <summary>The marked entries, or the one under the cursor.</summary>
        public List<FileEntry> Selection => Marked is { Count: > 0 } m ? m : Focused is { IsParent: false } f ? [f] : [];
    }
}
