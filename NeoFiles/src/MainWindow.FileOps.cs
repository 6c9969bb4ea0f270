using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;
using NeoFiles.Dialogs;
using NeoFiles.Services;
using NeoFiles.Windows;

namespace NeoFiles;

/// <summary>File operations: view, edit, copy, move, rename, new folder, delete, clipboard,
/// links, selection, command line, quick view, and the progress display they share.</summary>
public sealed partial class MainWindow
{
    private readonly DockPanel _progressBar = new() { Margin = new Thickness(6, 2, 6, 2), Visibility = Visibility.Collapsed };
    private readonly ProgressBar _progressValue = new() { Maximum = 1, Width = 260, Height = 14, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBlock _progressText = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button _pauseButton = new() { Content = "Pause", Margin = new Thickness(6, 0, 0, 0), Focusable = false };
    private OperationControl? _operation;

    private void RegisterFileCommands()
    {
        _pauseButton.Click += (_, _) =>
        {
            if (_operation is not { } ctl) return;
            if (ctl.IsPaused) ctl.Resume(); else ctl.Pause();
            _pauseButton.Content = ctl.IsPaused ? "Weiter" : "Pause";
        };
        var cancel = new Button { Content = "Abbrechen", Margin = new Thickness(6, 0, 0, 0), Focusable = false };
        cancel.Click += (_, _) => { _operation?.Resume(); _operation?.Cancel(); };
        foreach (var right in new UIElement[] { cancel, _pauseButton })
        {
            DockPanel.SetDock(right, Dock.Right);
            _progressBar.Children.Add(right);
        }
        DockPanel.SetDock(_progressValue, Dock.Left);
        _progressBar.Children.Add(_progressValue);
        _progressBar.Children.Add(_progressText);

        Cmd("cm_View", "Ansehen", View, Key.F3);
        Cmd("cm_Edit", "Bearbeiten", Edit, Key.F4);
        Cmd("cm_Copy", "Kopieren", () => CopyOrMove(false), Key.F5);
        Cmd("cm_Move", "Verschieben", () => CopyOrMove(true), Key.F6);
        Cmd("cm_Rename", "Umbenennen", Rename, Key.F6, ModifierKeys.Shift);
        Cmd("cm_NewFolder", "Neuer Ordner", NewFolder, Key.F7);
        Cmd("cm_Delete", "Löschen", () => Delete(false), Key.F8);
        Cmd("cm_DeleteNow", "Endgültig löschen", () => Delete(true), Key.F8, ModifierKeys.Shift);
        _keys[(Key.Delete, ModifierKeys.None)] = "cm_Delete";
        _keys[(Key.Delete, ModifierKeys.Shift)] = "cm_DeleteNow";
        Cmd("cm_ClipCopy", "In die Zwischenablage kopieren", () => ToClipboard(false), Key.C, ModifierKeys.Control);
        Cmd("cm_ClipCut", "In die Zwischenablage ausschneiden", () => ToClipboard(true), Key.X, ModifierKeys.Control);
        Cmd("cm_ClipPaste", "Aus der Zwischenablage einfügen", Paste, Key.V, ModifierKeys.Control);
        Cmd("cm_Link", "Verknüpfung erstellen …", CreateLink);
        Cmd("cm_SelectMask", "Gruppe markieren …", () => SelectByMask(true), Key.Add);
        Cmd("cm_UnselectMask", "Gruppe demarkieren …", () => SelectByMask(false), Key.Subtract);
        Cmd("cm_SelectAll", "Alles markieren", () => SetMarks(_ => true), Key.A, ModifierKeys.Control);
        Cmd("cm_InvertSelection", "Markierung umkehren", () => SetMarks(e => !e.IsMarked), Key.Multiply);
        Cmd("cm_Terminal", "Eingabeaufforderung", () => Start(Settings.Terminal, "", LocalFolder(Active)));
        Cmd("cm_QuickView", "Schnellansicht", ToggleQuickView, Key.Q, ModifierKeys.Control);
    }

    // ---------------------------------------------------------------- progress and prompts

    /// <summary>
    /// Runs a long operation off the UI thread with the progress bar, Pause/Weiter and
    /// Abbrechen; the result goes to the status line, its errors into a message.
    /// </summary>
    private async Task<OperationResult?> RunOperationAsync(string title,
        Func<OperationControl, IProgress<OperationProgress>, Task<OperationResult>> run)
    {
        if (_operation is not null)
        {
            MessageDialog.Show(this, title, "Es läuft bereits eine Operation.", MessageBoxButton.OK, DialogIcon.Info);
            return null;
        }
        using var ctl = new OperationControl();
        _operation = ctl;
        _pauseButton.Content = "Pause";
        _progressValue.Value = 0;
        _progressText.Text = title + " …";
        _progressBar.Visibility = Visibility.Visible;
        var progress = new Progress<OperationProgress>(p =>
        {
            _progressValue.Value = p.Fraction;
            _progressText.Text = $"{p.Title}: {p.FilesDone}/{p.FilesTotal} · {SizeFormat.Short(p.BytesDone)} · {p.CurrentItem}";
        });
        try
        {
            var result = await Task.Run(() => run(ctl, progress));
            _status.Text = $"{title}{(result.Cancelled ? " abgebrochen" : " fertig")}: {result.Files} Dateien, {result.Folders} Ordner"
                + (result.Errors.Count > 0 ? $", {result.Errors.Count} Fehler" : "");
            if (result.Errors.Count > 0)
                MessageDialog.Show(this, title, string.Join("\n", result.Errors.Take(40)) + (result.Errors.Count > 40 ? "\n…" : ""),
                    MessageBoxButton.OK, DialogIcon.Warning);
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException
            or ArgumentException or FluentFTP.Exceptions.FtpException or Renci.SshNet.Common.SshException
            or SharpCompress.Common.SharpCompressException)
        {
            _status.Text = title + ": Fehler";
            MessageDialog.Show(this, title, ex.Message, MessageBoxButton.OK, DialogIcon.Error);
            return null;
        }
        catch (OperationCanceledException)
        {
            _status.Text = title + " abgebrochen";
            return null;
        }
        finally
        {
            _progressBar.Visibility = Visibility.Collapsed;
            _operation = null;
        }
    }

    private static readonly ConflictAction[] ConflictAnswers =
    [
        ConflictAction.Overwrite, ConflictAction.Skip, ConflictAction.Rename, ConflictAction.OverwriteAll,
        ConflictAction.SkipAll, ConflictAction.OverwriteOlderAll, ConflictAction.RenameAll, ConflictAction.Cancel,
    ];

    /// <summary>Asked from the copy engine's thread; the dialog runs on the UI thread.</summary>
    private ConflictAction AskConflict(TransferItem item, TargetInfo existing) => Dispatcher.Invoke(() =>
    {
        var dlg = ChoiceDialog.Show(this, "Datei existiert bereits",
            $"„{item.RelativePath}“ ist im Ziel schon vorhanden.\n\n" +
            $"Neu:       {SizeFormat.Bytes(item.Size)} Bytes, {item.Modified:dd.MM.yyyy HH:mm}\n" +
            $"Vorhanden: {SizeFormat.Bytes(existing.Size)} Bytes, {existing.Modified:dd.MM.yyyy HH:mm}",
            ["Überschreiben", "Überspringen", "Umbenennen", "Alle überschreiben", "Alle überspringen",
             "Ältere überschreiben", "Alle umbenennen", "Abbrechen"]);
        return dlg is { Selected: >= 0 } d ? ConflictAnswers[d.Selected] : ConflictAction.Cancel;
    });

    private static readonly ErrorAction[] ErrorAnswers = [ErrorAction.Retry, ErrorAction.Skip, ErrorAction.SkipAll, ErrorAction.Cancel];

    private ErrorAction AskError(TransferItem item, Exception ex) => Dispatcher.Invoke(() =>
    {
        var dlg = ChoiceDialog.Show(this, "Fehler", $"„{item.RelativePath}“:\n{ex.Message}",
            ["Wiederholen", "Überspringen", "Alle überspringen", "Abbrechen"]);
        return dlg is { Selected: >= 0 } d ? ErrorAnswers[d.Selected] : ErrorAction.Cancel;
    });

    private void ShowError(string title, Exception ex) =>
        MessageDialog.Show(this, title, ex.Message, MessageBoxButton.OK, DialogIcon.Error);

    // ---------------------------------------------------------------- view, edit, start

    /// <summary>A copy of a file of a non-local source (FTP, SFTP, archive) in a temporary folder.</summary>
    private static async Task<string> FetchAsync(IFileSource source, FileEntry entry)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "NeoFiles", Guid.NewGuid().ToString("N")[..8])).FullName;
        var path = Path.Combine(dir, entry.Name);
        await using var src = await source.OpenReadAsync(new TransferItem(entry.Name, entry.FullPath, false, entry.Size, entry.Modified), default);
        await using (var dst = File.Create(path)) await src.CopyToAsync(dst);
        if (entry.Modified > DateTime.MinValue.AddDays(1)) File.SetLastWriteTime(path, entry.Modified);
        return path;
    }

    private async void View()
    {
        var p = Active;
        if (p.Focused is not { IsDirectory: false } e) return;
        try
        {
            if (p.Source.IsLocal)
            {
                var files = p.Entries.Where(f => !f.IsDirectory).Select(f => f.FullPath).ToList();
                new ListerWindow(e.FullPath, files, Settings) { Owner = this }.Show();
            }
            else
            {
                var local = await FetchAsync(p.Source, e);
                new ListerWindow(local, [local], Settings) { Owner = this }.Show();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { ShowError("Ansehen", ex); }
    }

    private void Edit()
    {
        var p = Active;
        if (p.Focused is not { IsDirectory: false } e || !p.Source.IsLocal) return;
        Start(Settings.Editor, Quote(e.FullPath), Path.GetDirectoryName(e.FullPath)!);
    }

    private static string Quote(string path) => path.Contains(' ') ? $"\"{path}\"" : path;

    /// <summary>The panel's folder when it is on disk, else the user's profile.</summary>
    private static string LocalFolder(FilePanel p) =>
        p.Source is LocalSource && Directory.Exists(p.Path) ? p.Path : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private void Start(string program, string arguments, string folder)
    {
        try
        {
            Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = true, WorkingDirectory = folder });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            MessageDialog.Show(this, "Starten", $"„{program}“ konnte nicht gestartet werden:\n{ex.Message}", MessageBoxButton.OK, DialogIcon.Error);
        }
    }

    // ---------------------------------------------------------------- copy, move, rename, folder, delete

    private async void CopyOrMove(bool move)
    {
        var (p, o) = (Active, Other);
        var entries = p.Selection;
        if (entries.Count == 0) return;
        var title = move ? "Verschieben" : "Kopieren";
        if (!o.Source.CanWrite)
        {
            MessageDialog.Show(this, title, "In dieses Ziel kann nicht kopiert werden.", MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        if (move && p.Source is ArchiveSource)
        {
            MessageDialog.Show(this, title, "Aus einem Archiv kann nur kopiert werden.", MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        var target = o.Path;
        if (Settings.ShowCopyDialog)
        {
            var text = entries.Count == 1 ? $"„{entries[0].Name}“" : $"{entries.Count} Elemente";
            if (InputDialog.Show(this, title, $"{text} {(move ? "verschieben" : "kopieren")} nach:", target) is not { } chosen) return;
            target = chosen.Trim();
            // An empty target would be taken relative to the program's working folder.
            if (target.Length == 0) return;
        }
        var source = p.Source;
        await RunOperationAsync(title, (ctl, progress) =>
            TransferEngine.CopyAsync(source, entries, o.Source, target, move, null, AskConflict, AskError, ctl, progress));
        await ReloadBothAsync();
    }

    private async void Rename()
    {
        var p = Active;
        if (p.Focused is not { IsParent: false } e) return;
        if (InputDialog.Show(this, "Umbenennen", "Neuer Name:", e.Name) is not { Length: > 0 } name || name == e.Name) return;
        try { await p.Source.RenameAsync(e, name.Trim(), default); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException
            or FluentFTP.Exceptions.FtpException or Renci.SshNet.Common.SshException) { ShowError("Umbenennen", ex); }
        await LoadAsync(p, name.Trim());
    }

    private async void NewFolder()
    {
        var p = Active;
        if (InputDialog.Show(this, "Neuer Ordner", "Name des neuen Ordners:", "") is not { } name || name.Trim().Length == 0) return;
        name = name.Trim();
        try { await p.Source.CreateDirectoryAsync(p.Source.Combine(p.Path, name), default); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException
            or FluentFTP.Exceptions.FtpException or Renci.SshNet.Common.SshException) { ShowError("Neuer Ordner", ex); }
        await LoadAsync(p, name);
    }

    /// <summary>F8: recycle bin for local entries unless now (Umschalt) or switched off; else deleted for good.</summary>
    private async void Delete(bool now)
    {
        var p = Active;
        var entries = p.Selection;
        if (entries.Count == 0) return;
        // Result lists delete their local files; an archive cannot delete its entries.
        if (p.Source is ArchiveSource)
        {
            MessageDialog.Show(this, "Löschen", "Im Archiv kann nicht gelöscht werden.", MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        var recycle = p.Source.IsLocal && Settings.DeleteToRecycleBin && !now;
        if (Settings.ConfirmDelete)
        {
            var text = entries.Count == 1 ? $"„{entries[0].Name}“" : $"{entries.Count} Elemente";
            if (MessageDialog.Show(this, "Löschen", recycle ? $"{text} in den Papierkorb verschieben?" : $"{text} endgültig löschen?",
                    MessageBoxButton.YesNo, DialogIcon.Question) != MessageBoxResult.Yes) return;
        }
        if (recycle)
        {
            try { await ShellNative.RecycleAsync(entries.Select(e => e.FullPath).ToList(), new System.Windows.Interop.WindowInteropHelper(this).Handle); }
            catch (IOException ex) { ShowError("Löschen", ex); }
        }
        else
        {
            var source = p.Source;
            await RunOperationAsync("Löschen", (ctl, progress) => TransferEngine.DeleteAsync(source, entries, AskError, ctl, progress));
        }
        await LoadAsync(p);
    }

    // ---------------------------------------------------------------- clipboard, links

    private void ToClipboard(bool cut)
    {
        var p = Active;
        if (!p.Source.IsLocal || p.Selection is not { Count: > 0 } entries) return;
        FileClipboard.Set(entries.Select(e => e.FullPath), cut);
        _status.Text = $"{entries.Count} Element(e) in der Zwischenablage" + (cut ? " (ausgeschnitten)" : "");
    }

    /// <summary>An entry for a path on disk, as the local listing would give it.</summary>
    private static FileEntry EntryFor(string path)
    {
        var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        return new FileEntry(info.Name, info.FullName, info is DirectoryInfo, info is FileInfo f ? f.Length : -1, info.LastWriteTime, info.Attributes);
    }

    private async void Paste()
    {
        var p = Active;
        var (paths, cut) = FileClipboard.Get();
        var entries = paths.Where(x => File.Exists(x) || Directory.Exists(x)).Select(EntryFor).ToList();
        if (entries.Count == 0) return;
        if (!p.Source.CanWrite)
        {
            MessageDialog.Show(this, "Einfügen", "In dieses Ziel kann nicht kopiert werden.", MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        var target = p.Path;
        await RunOperationAsync(cut ? "Verschieben" : "Kopieren", (ctl, progress) =>
            TransferEngine.CopyAsync(LocalSource.Instance, entries, p.Source, target, cut, null, AskConflict, AskError, ctl, progress));
        await ReloadBothAsync();
    }

    private async void CreateLink()
    {
        var p = Active;
        if (p.Focused is not { IsParent: false } e || !p.Source.IsLocal) return;
        if (LinkDialog.Show(this, e, LocalFolder(Other)) is not { } dlg) return;
        try { ShellNative.CreateLink(dlg.Kind, e.FullPath, dlg.LinkPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Runtime.InteropServices.COMException or PlatformNotSupportedException) { ShowError("Verknüpfung erstellen", ex); }
        await ReloadBothAsync();
    }

    // ---------------------------------------------------------------- selection

    /// <summary>Files, and folders too when SelectFoldersWithGroup.</summary>
    private void SetMarks(Func<FileEntry, bool> marked)
    {
        foreach (var e in Active.Entries.Where(e => !e.IsParent && (!e.IsDirectory || Settings.SelectFoldersWithGroup)))
            e.IsMarked = marked(e);
        UpdateStatus(Active);
    }

    private void SelectByMask(bool select)
    {
        var masks = Settings.SelectionMasks;
        var mask = InputDialog.Show(this, select ? "Markieren" : "Demarkieren", "Maske (z. B. *.txt;*.doc | *.bak):",
            masks.FirstOrDefault() ?? "*.*", masks);
        if (string.IsNullOrWhiteSpace(mask)) return;
        mask = mask.Trim();
        // The mask entered is kept first in the list, once.
        masks.Remove(mask);
        masks.Insert(0, mask);
        Settings.Save();
        var wildcard = new Wildcard(mask);
        SetMarks(e => wildcard.IsMatch(e.Name) ? select : e.IsMarked);
    }

    // ---------------------------------------------------------------- command line

    private void RunCommandLine()
    {
        var text = _commandLine.Text.Trim();
        if (text.Length == 0) return;
        var history = Settings.CommandHistory;
        history.Remove(text);
        history.Insert(0, text);
        _commandLine.ItemsSource = null;
        _commandLine.ItemsSource = history;
        _commandLine.Text = "";
        var p = Active;
        if (text.StartsWith("cd ", StringComparison.OrdinalIgnoreCase) || text.Equals("cd..", StringComparison.OrdinalIgnoreCase))
        {
            var target = text[2..].Trim();
            _ = OpenLocationAsync(p, target == ".." ? p.Source.GetParent(p.Path) ?? p.Path
                : p.Source is LocalSource ? Path.Combine(p.Path, target) : target);
        }
        else if (!text.StartsWith("cm_", StringComparison.OrdinalIgnoreCase) || !RunCommand(text))
        {
            // The first word (or quoted part) is the program, the rest its arguments.
            var cut = text.StartsWith('"') ? text.IndexOf('"', 1) + 1 : text.IndexOf(' ');
            if (cut <= 0) cut = text.Length;
            Start(text[..cut].Trim('"'), text[cut..].Trim(), LocalFolder(p));
        }
        p.List.Focus();
    }

    // ---------------------------------------------------------------- quick view

    private void ToggleQuickView()
    {
        var shown = new[] { _left, _right }.FirstOrDefault(x => x.QuickView is not null);
        if (shown is not null)
        {
            shown.QuickView!.ShowMessage("");
            shown.QuickView = null;
            shown.Body.Content = shown.List;
            return;
        }
        var o = Other;
        o.QuickView = new ViewerControl(Settings);
        o.Body.Content = o.QuickView;
        FollowQuickView();
    }

    /// <summary>The quick view shows the entry under the cursor of the panel beside it.</summary>
    private void FollowQuickView()
    {
        var view = _left.QuickView ?? _right.QuickView;
        if (view is null) return;
        var p = _left.QuickView is null ? _left : _right;
        switch (p.Focused)
        {
            case null or { IsParent: true }: view.ShowMessage(""); break;
            case { IsDirectory: true } dir: view.ShowFolder(dir, p.Source.IsLocal); break;
            case { } file when p.Source.IsLocal: view.Load(file.FullPath); break;
            case { } file: view.ShowMessage($"{file.Name}\n\n{file.SizeText} Bytes · {file.DateText}"); break;
        }
    }
}
