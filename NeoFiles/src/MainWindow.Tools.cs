/*
 * Registers the archive and file tool commands and carries them out on the active and other
 * panels. Most tools take their input from the active panel's selection or cursor, ask a dialog
 * for options, and run the work through RunOperationAsync with a cancellation control and
 * progress. Afterwards they read the panels again. Output usually goes to the other panel's local
 * folder. Operations over several items add up the per-item results with Add and stop at the first
 * cancelled item.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Tools;
using NeoFiles.Dialogs;
using NeoFiles.Windows;

namespace NeoFiles;

/// <summary>Archive and file tools: pack, unpack, split, combine, checksums, encode, compare,
/// sync, multi-rename and branch view.</summary>
public sealed partial class MainWindow
{
    private void RegisterToolCommands()
    {
        Cmd("cm_Pack", "Packen …", Pack, Key.F5, ModifierKeys.Alt);
        Cmd("cm_Unpack", "Entpacken …", Unpack, Key.F9, ModifierKeys.Alt);
        Cmd("cm_Split", "Datei aufteilen …", Split);
        Cmd("cm_Combine", "Dateien zusammenfügen", Combine);
        Cmd("cm_CreateChecksums", "Prüfsummen erstellen …", CreateChecksums);
        Cmd("cm_VerifyChecksums", "Prüfsummen prüfen", VerifyChecksums);
        Cmd("cm_Encode", "Kodieren (MIME/Base64)", Encode);
        Cmd("cm_Decode", "Dekodieren (MIME/Base64)", Decode);
        Cmd("cm_CompareFiles", "Dateien vergleichen", CompareFiles);
        // Sync always takes the left panel as one side and the right panel as the other, whichever
        // is active.
        Cmd("cm_Sync", "Ordner synchronisieren", () => ShowThenReload(new SyncWindow(LocalFolder(_left), LocalFolder(_right))));
        Cmd("cm_MultiRename", "Mehrfach-Umbenennen …", MultiRenameFiles, Key.M, ModifierKeys.Control);
        Cmd("cm_BranchView", "Zweigansicht", async () =>
        {
            var p = Active;
            // Branch view only works on a local folder. It replaces the panel's source with
            // ListSource.Branch for the current path, passing the hidden and system file settings.
            if (p.Source is not LocalSource) return;
            await GoAsync(p, ListSource.Branch(p.Path, Settings.ShowHidden, Settings.ShowSystem), p.Path);
        }, Key.B, ModifierKeys.Control);
    }

    /// <summary>A tool window that changes files; both panels are read again when it closes.</summary>
    private void ShowThenReload(Window window)
    {
        // The owner is set before Show so the tool window stays above this one. The reload is
        // hooked to Closed because Show returns at once.
        window.Owner = this;
        window.Closed += async (_, _) => await ReloadBothAsync();
        window.Show();
    }

    /// <summary>The file under the cursor when it is a file on disk.</summary>
    private FileEntry? LocalFile(FilePanel p) => p.Source.IsLocal && p.Focused is { IsDirectory: false } e ? e : null;

    private async void Pack()
    {
        var p = Active;
        var entries = p.Selection;
        // Nothing is packed without a selection, and a cancelled dialog returns null.
        if (entries.Count == 0) return;
        if (PackDialog.Show(this, entries, LocalFolder(Other)) is not { } dlg) return;
        // The source is captured now, so the work keeps using it even if the panel changes while
        // packing runs.
        var source = p.Source;
        await RunOperationAsync("Packen", async (ctl, progress) =>
        {
            if (!dlg.Options.Separate)
                return await ArchiveWriter.PackAsync(source, entries, dlg.ArchivePath, dlg.Options, ctl, progress);
            // One archive per entry, named after it, in the folder of ArchivePath.
            var total = new OperationResult();
            var folder = Path.GetDirectoryName(dlg.ArchivePath)!;
            foreach (var e in entries)
            {
                // A folder keeps its full name and a file loses its extension, then the format's
                // extension is added. So report.txt and a folder docs give report and docs plus
                // that extension.
                var name = (e.IsDirectory ? e.Name : Path.GetFileNameWithoutExtension(e.Name)) + ArchiveWriter.Extension(dlg.Options.Format);
                var r = await ArchiveWriter.PackAsync(source, [e], Path.Combine(folder, name), dlg.Options, ctl, progress);
                Add(total, r);
                // A cancelled part stops the loop, and later entries are not packed.
                if (r.Cancelled) break;
            }
            return total;
        });
        // Both panels are reloaded even after a cancel.
        await ReloadBothAsync();
    }

    private static void Add(OperationResult total, OperationResult r)
    {
        total.Files += r.Files;
        total.Folders += r.Folders;
        total.Bytes += r.Bytes;
        // Cancelled is ORed, so one cancelled part marks the whole total as cancelled; the errors
        // of all parts are kept.
        total.Cancelled |= r.Cancelled;
        total.Errors.AddRange(r.Errors);
    }

    /// <summary>"a.tar.gz" gives "a", "b.zip" gives "b".</summary>
    private static string ArchiveStem(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        // Cutting the last four characters drops ".tar" once the outer extension is gone. The
        // check ignores case, so "A.TAR.GZ" gives "A".
        return stem.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ? stem[..^4] : stem;
    }

    private async void Unpack()
    {
        var p = Active;
        // Only files on a local disk whose names the archive source recognises are unpacked; a
        // remote panel gives an empty list and the hint below.
        var archives = p.Source.IsLocal ? p.Selection.Where(e => !e.IsDirectory && ArchiveSource.IsArchiveFile(e.Name)).ToList() : [];
        if (archives.Count == 0)
        {
            MessageDialog.Show(this, "Entpacken", "Bitte ein oder mehrere Archive markieren.", MessageBoxButton.OK, DialogIcon.Info);
            return;
        }
        if (UnpackDialog.Show(this, archives, LocalFolder(Other)) is not { } dlg) return;
        await RunOperationAsync("Entpacken", async (ctl, progress) =>
        {
            var total = new OperationResult();
            foreach (var a in archives)
            {
                // Each archive is disposed at the end of its own loop pass, also when the copy
                // throws or the loop breaks.
                using var archive = new ArchiveSource(a.FullPath);
                var root = await archive.ListAsync(archive.ArchivePath, true, true, ctl.Token);
                // With a subfolder per archive, a.tar.gz unpacks into Target\a.
                var target = dlg.SubfolderPerArchive ? Path.Combine(dlg.Target, ArchiveStem(a.Name)) : dlg.Target;
                // The target is created up front; CreateDirectory does nothing when the folder
                // already exists.
                Directory.CreateDirectory(target);
                // With Overwrite set, every conflict overwrites without asking; otherwise
                // AskConflict decides per file. Only entries matching the filter wildcard are
                // copied.
                var r = await TransferEngine.CopyAsync(archive, root, LocalSource.Instance, target, false, new Wildcard(dlg.Filter),
                    dlg.Overwrite ? (_, _) => ConflictAction.Overwrite : AskConflict, AskError, ctl, progress);
                Add(total, r);
                if (r.Cancelled) break;
            }
            return total;
        });
        await ReloadBothAsync();
    }

    private async void Split()
    {
        // Only a file on a local disk can be split; anything else returns without a message.
        if (LocalFile(Active) is not { } file) return;
        if (SplitDialog.Show(this, file, LocalFolder(Other)) is not { } dlg) return;
        await RunOperationAsync("Aufteilen", (ctl, progress) => FileSplitter.SplitAsync(file.FullPath, dlg.Target, dlg.PartSize, ctl, progress));
        await ReloadBothAsync();
    }

    private async void Combine()
    {
        // The first part must end in ".001", compared case-sensitively; the combined output goes
        // to the other panel's folder.
        if (LocalFile(Active) is not { } part || !part.Name.EndsWith(".001", StringComparison.Ordinal))
        {
            MessageDialog.Show(this, "Zusammenfügen", "Bitte den ersten Teil (.001) auswählen.", MessageBoxButton.OK, DialogIcon.Info);
            return;
        }
        // crcOk and output are filled inside the operation and read after it; a null crcOk means
        // there was no .crc file.
        bool? crcOk = null;
        var output = "";
        var result = await RunOperationAsync("Zusammenfügen", async (ctl, progress) =>
        {
            var r = await FileSplitter.CombineAsync(part.FullPath, LocalFolder(Other), ctl, progress);
            (crcOk, output) = (r.CrcOk, r.Output);
            return r.Result;
        });
        // A null result or a cancelled run shows no report and skips the reload.
        if (result is null || result.Cancelled) return;
        // The warning icon appears only for a failed CRC check, not for a missing .crc file.
        MessageDialog.Show(this, "Zusammenfügen", $"{output}\n\n" + crcOk switch
        {
            true => "CRC-Prüfung: korrekt ✓",
            false => "CRC-Prüfung: FALSCH – die Datei ist beschädigt!",
            null => "Keine .crc-Datei – nicht geprüft.",
        }, MessageBoxButton.OK, crcOk == false ? DialogIcon.Warning : DialogIcon.Info);
        await ReloadBothAsync();
    }

    private async void CreateChecksums()
    {
        var p = Active;
        var files = p.Source.IsLocal ? p.Selection.Where(e => !e.IsDirectory).ToList() : [];
        if (files.Count == 0) return;
        // The choices must stay in HashKind order, since the picked index is cast to it. Index 3,
        // SHA-256, is preselected, and a negative Selected means nothing was chosen.
        if (ChoiceDialog.Show(this, "Prüfsummen erstellen", "Verfahren:",
                ["CRC32 (.sfv)", "MD5 (.md5)", "SHA-1 (.sha1)", "SHA-256 (.sha256)", "SHA-512 (.sha512)"], 3) is not { Selected: >= 0 } dlg) return;
        var kind = (HashKind)dlg.Selected;
        // One file: its name; several: the folder's name.
        var name = files.Count == 1 ? files[0].Name : Path.GetFileName(p.Path.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : "Prüfsummen";
        var target = Path.Combine(p.Path, name + Checksums.Extension(kind));
        await RunOperationAsync("Prüfsummen", (ctl, progress) =>
            Checksums.CreateAsync(files.Select(f => f.FullPath).ToList(), target, kind, ctl, progress));
        // The active panel is read again with the new file's name, since the list is written into
        // that panel's folder.
        await LoadAsync(p, Path.GetFileName(target));
    }

    private async void VerifyChecksums()
    {
        // A file counts as a checksum list only when FromExtension knows its extension.
        if (LocalFile(Active) is not { } file || Checksums.FromExtension(file.Name) is null)
        {
            MessageDialog.Show(this, "Prüfsummen prüfen", "Bitte eine Prüfsummendatei (.sfv, .md5, .sha1, .sha256, .sha512) auswählen.",
                MessageBoxButton.OK, DialogIcon.Info);
            return;
        }
        // results is replaced inside the operation; when the run returns null, the report is
        // skipped.
        List<Checksums.VerifyResult> results = [];
        var run = await RunOperationAsync("Prüfen", async (ctl, progress) =>
        {
            results = await Checksums.VerifyAsync(file.FullPath, ctl, progress);
            return new OperationResult { Files = results.Count };
        });
        if (run is null) return;
        // Missing files are recognised by their exact message text, so the wrong count is total
        // minus OK minus missing. For example, 10 results with 7 OK and 1 missing report 2 wrong.
        int ok = results.Count(r => r.Ok), missing = results.Count(r => r.Message == "Datei fehlt");
        // At most 200 lines are listed, each message left-aligned in 16 columns before the file
        // name.
        var lines = string.Join("\n", results.Take(200).Select(r => $"{r.Message,-16} {r.File}"));
        // The icon is Info only when every entry is OK, which also holds for an empty list.
        MessageDialog.Show(this, "Prüfsummen prüfen",
            $"{ok} OK, {results.Count - ok - missing} falsch, {missing} fehlen\n\n{lines}",
            MessageBoxButton.OK, ok == results.Count ? DialogIcon.Info : DialogIcon.Warning);
    }

    private async void Encode()
    {
        if (LocalFile(Active) is not { } file) return;
        // The encoded copy goes to the other panel's folder under the name plus .b64, so a.pdf
        // becomes a.pdf.b64.
        var target = Path.Combine(LocalFolder(Other), file.Name + ".b64");
        // Encoding runs on a pool thread. Only I/O and access errors are caught and shown, and in
        // that case the reload is skipped.
        try { await Task.Run(() => FileCodec.EncodeBase64(file.FullPath, target)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowError("Kodieren", ex); return; }
        await ReloadBothAsync();
        _status.Text = "Kodiert: " + target;
    }

    private async void Decode()
    {
        if (LocalFile(Active) is not { } file) return;
        var folder = LocalFolder(Other);
        string output;
        // Decoding also catches format and data errors from bad input. The codec returns the
        // output path, so the other panel can be reloaded on that file.
        try { output = await Task.Run(() => FileCodec.DecodeBase64(file.FullPath, folder)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidDataException)
        {
            ShowError("Dekodieren", ex);
            return;
        }
        await LoadAsync(Active);
        await LoadAsync(Other, Path.GetFileName(output));
    }

    /// <summary>The two marked files of the active panel, or the files under both cursors.</summary>
    private void CompareFiles()
    {
        var marked = Active.Source.IsLocal ? Active.Marked.Where(e => !e.IsDirectory).ToList() : [];
        // Two marked files in the active local panel come first. Otherwise the files under both
        // cursors are used, with the left panel's file first, so with the right panel active a and
        // b are swapped.
        string[] pair = marked.Count == 2 ? [marked[0].FullPath, marked[1].FullPath]
            : LocalFile(Active) is { } a && LocalFile(Other) is { } b ? (_rightActive ? [b.FullPath, a.FullPath] : [a.FullPath, b.FullPath])
            : [];
        if (pair.Length == 0)
        {
            MessageDialog.Show(this, "Dateien vergleichen", "Bitte zwei Dateien markieren oder in beiden Panels je eine Datei auswählen.",
                MessageBoxButton.OK, DialogIcon.Info);
            return;
        }
        new CompareWindow(pair[0], pair[1]) { Owner = this }.Show();
    }

    private void MultiRenameFiles()
    {
        var p = Active;
        // Renaming works on local and list sources. With nothing marked, it takes every file in
        // the panel, skipping the parent entry and folders.
        if (p.Source is not (LocalSource or ListSource)) return;
        var entries = p.Marked is { Count: > 0 } m ? m : p.Entries.Where(e => !e.IsParent && !e.IsDirectory).ToList();
        if (entries.Count == 0) return;
        var window = new MultiRenameWindow(entries) { Owner = this };
        // Only this panel is read again after the rename window closes.
        window.Closed += async (_, _) => await LoadAsync(p);
        window.Show();
    }
}
