/*
 * A standalone viewer window that pages through a list of files, showing one file at a time in a
 * ViewerControl with a toolbar and keyboard shortcuts. The constructor fixes the file list and
 * current index, builds the toolbar, and then loads the current file. The toolbar buttons and the
 * key handler call the same Step, Reload and Search methods. Load shows the file in the viewer's
 * default mode and updates the title, while Reload keeps the file and forces a mode. The last
 * search term is kept in _search so F3 can repeat it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeoFiles.Controls;
using NeoFiles.Dialogs;
using NeoFiles.Services;

namespace NeoFiles.Windows;

/// <summary>Eigenständiger Datei-Betrachter (Lister) – alle Inhalte, Suche, Encoding.</summary>
public sealed class ListerWindow : ToolWindow
{
    private readonly ViewerControl _viewer;
    private readonly List<string> _files;
    private int _index;
    private readonly TextBlock _info;
    private string _search = "";
    private readonly ComboBox _encoding;

    public ListerWindow(string path, List<string> files, AppSettings settings) : base("Lister", 1100, 780)
    {
        _info = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 };
        _encoding = new ComboBox { Width = 130, Margin = new Thickness(6, 0, 0, 0) };

        // Ordnerweit blättern: Dateiliste des Ordners; das geöffnete File ist Anker.
        _files = files.Count > 0 ? files : [path];
        // Matching ignores case, so a path differing only in letter case still counts as found. A
        // miss yields -1.
        _index = _files.FindIndex(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        // If the opened path is not in the list, it is inserted at the front and becomes the
        // current file. Since _files is the same list object that was passed in, the insert
        // changes the caller's list.
        if (_index < 0 || _files.Count == 0)
        {
            _files.Insert(0, path);
            _index = 0;
        }

        _viewer = new ViewerControl(settings);
        // The info text on the right mirrors the viewer's Info each time it raises InfoChanged.
        _viewer.InfoChanged += (_, _) => _info.Text = _viewer.Info;
        _info.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = false };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        // Btn is the local function at the end of the constructor and appends to left. The call
        // order here is therefore the order of the buttons, with the separator falling between the
        // navigation and mode buttons.
        Btn("\uE892", "Vorige Datei (P)", () => Step(-1));
        Btn("\uE893", "Nächste Datei (N)", () => Step(1));
        left.Children.Add(new Border { Width = 1, Height = 20, Margin = new Thickness(6, 0, 6, 0), Background = (System.Windows.Media.Brush)Application.Current.FindResource("Line") });
        Btn("\uE8A5", "Automatisch (A)", () => Reload(ViewerMode.Auto));
        Btn("\uE8D2", "Text (1)", () => Reload(ViewerMode.Text));
        Btn("\uE943", "Hex (3)", () => Reload(ViewerMode.Hex));
        Btn("\uEB9F", "Bild (4)", () => Reload(ViewerMode.Image));
        Btn("\uE751", "Zeilenumbruch (W)", () => _viewer.Wrap = !_viewer.Wrap);
        Btn("\uE8E8", "Schrift kleiner (−)", () => _viewer.ViewerFontSize -= 1);
        Btn("\uE8E9", "Schrift größer (+)", () => _viewer.ViewerFontSize += 1);
        Btn("\uE721", "Suchen (F7 / Strg+F), weitersuchen F3", () => Search(true));
        Btn("\uE8C8", "Kopieren", () => Clipboard.SetText(_viewer.SelectedText));
        foreach (var e in new[] { "Automatisch", "UTF-8", "ANSI (1252)", "OEM / DOS (850)", "UTF-16" })
            _encoding.Items.Add(e);
        _encoding.SelectedIndex = 0;
        // The index maps to the item order added above, so both lists must change together. Index
        // 0 ("Automatisch") yields null, meaning no forced encoding.
        _encoding.SelectionChanged += (_, _) =>
        {
            _viewer.ForcedEncoding = _encoding.SelectedIndex switch
            {
                1 => new System.Text.UTF8Encoding(false),
                2 => NeoFiles.Core.Tools.TextEncodingDetector.Ansi,
                3 => NeoFiles.Core.Tools.TextEncodingDetector.Oem,
                4 => System.Text.Encoding.Unicode,
                _ => null
            };
            // In Auto mode the file is reloaded as Text. In any other mode the current mode is
            // kept.
            Reload(_viewer.Mode == ViewerMode.Auto ? ViewerMode.Text : _viewer.Mode);
        };
        left.Children.Add(_encoding);
        toolbar.Children.Add(left);
        // With LastChildFill false on the toolbar, the info text stays at the right edge instead
        // of stretching.
        DockPanel.SetDock(_info, Dock.Right);
        toolbar.Children.Add(_info);

        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        // Added last, the viewer card fills the space under the toolbar.
        root.Children.Add(Card(_viewer));
        Content = root;
        // PreviewKeyDown sees keys before the viewer and other child controls do.
        PreviewKeyDown += OnKey;

        Load();

        IconButton Btn(string glyph, string tip, Action a)
        {
            var b = new IconButton { Glyph = glyph, ToolTip = tip, Padding = new Thickness(7, 4, 7, 4) };
            b.Click += (_, _) => a();
            left.Children.Add(b);
            return b;
        }
    }

    private void Load()
    {
        var path = _files[_index];
        // The position is 1-based, so index 0 of 5 files shows "(1/5)".
        Title = $"Lister – {Path.GetFileName(path)}  ({_index + 1}/{_files.Count})";
        _viewer.Load(path);
    }

    private void Reload(ViewerMode mode)
    {
        _viewer.Load(_files[_index], mode);
    }

    private void Step(int d)
    {
        // With one file or none there is nothing to step to.
        if (_files.Count <= 1) return;
        // Adding the count keeps the left side non-negative, because C# % keeps the sign. For
        // example, index 0, d = -1, count 5 gives (0 - 1 + 5) % 5 = 4, wrapping to the last file.
        _index = (_index + d + _files.Count) % _files.Count;
        Load();
    }

    private void Search(bool ask)
    {
        // With ask set, the prompt always opens, prefilled with the previous term. F3 prompts only
        // when no term exists yet.
        if (ask || _search.Length == 0)
        {
            var r = InputDialog.Show(this, "Suchen", "Suchbegriff:", _search);
            // Cancelling or entering nothing keeps the old term and skips the search.
            if (string.IsNullOrEmpty(r)) return;
            _search = r;
        }
        if (!_viewer.Find(_search, false, true))
            MessageDialog.Show(this, "Suchen", $"„{_search}“ wurde nicht gefunden.", MessageBoxButton.OK, DialogIcon.Info);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While the combo box has focus, arrow keys and letters go to it instead of triggering
        // shortcuts.
        if (Keyboard.FocusedElement is ComboBox) return;  // Pfeiltasten im Encoding-Dropdown
        // This is an exact comparison, so Ctrl+Shift does not count as ctrl.
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.N when !ctrl: Step(1); break;
            case Key.P when !ctrl: Step(-1); break;
            case Key.D1: Reload(ViewerMode.Text); break;
            case Key.D3: Reload(ViewerMode.Hex); break;
            case Key.D4: Reload(ViewerMode.Image); break;
            case Key.A when !ctrl: Reload(ViewerMode.Auto); break;
            case Key.W when !ctrl: _viewer.Wrap = !_viewer.Wrap; break;
            case Key.F7: case Key.F when ctrl: Search(true); break;
            case Key.F3: Search(false); break;
            case Key.Add or Key.OemPlus: _viewer.ViewerFontSize += 1; break;
            case Key.Subtract or Key.OemMinus: _viewer.ViewerFontSize -= 1; break;
            // Unlisted keys leave Handled false so they pass on to the focused control.
            default: return;
        }
        e.Handled = true;
    }
}
