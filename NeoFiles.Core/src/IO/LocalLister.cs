/*
 * Lists local directories by giving FileSystemEnumerable a transform delegate and predicates, so
 * each entry's name, size, times and attributes come straight from the raw enumeration record
 * instead of a FileInfo per item. List returns one directory level; ListBranch returns the files
 * of a whole subtree with paths relative to its root; DirectorySize totals bytes, files and
 * folders. List and ListBranch build a hidden/system skip mask from their flags and apply it in
 * the predicates. Inaccessible entries are passed over, and cancellation is checked while the
 * enumeration is consumed.
 */
using System.IO.Enumeration;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.IO;

/// <summary>Lokální adresář přes Enumerable API (bez FileInfo na každé položce).</summary>
public static class LocalLister
{
    public static List<FileEntry> List(string path, bool showHidden, bool showSystem, CancellationToken ct = default)
    {
        // skip is the set of attributes to hide. With showHidden false and showSystem true it is
        // just Hidden; with both true it is 0 and nothing is filtered.
        var skip = (showHidden ? 0 : FileAttributes.Hidden) | (showSystem ? 0 : FileAttributes.System);
        // AttributesToSkip must be None because the default already drops Hidden and System
        // entries, and then the caller's show flags could not bring them back.
        var opts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.None,   // filtr níž přes ShouldIncludePredicate
        };
        var fse = new FileSystemEnumerable<FileEntry>(path,
            static (ref FileSystemEntry e) =>
            {
                var full = e.ToFullPath();
                // Symlinks and junctions are marked IsLink, which ExpandAsync in LocalSource uses
                // to avoid descending into them.
                var link = (e.Attributes & FileAttributes.ReparsePoint) != 0;
                // Directories get size -1, and UTC times are converted to local time.
                return new FileEntry(e.FileName.ToString(), full, e.IsDirectory,
                    e.IsDirectory ? -1 : e.Length, e.LastWriteTimeUtc.LocalDateTime, e.Attributes)
                { Created = e.CreationTimeUtc.LocalDateTime, IsLink = link };
            }, opts);
        // An entry is kept when it has none of the skip attributes. For example, skip =
        // Hidden|System excludes an entry that is only System.
        fse.ShouldIncludePredicate = (ref FileSystemEntry e) => skip == 0 || (e.Attributes & skip) == 0;

        var list = new List<FileEntry>(256);
        foreach (var f in fse)
        {
            // A cancelled listing throws OperationCanceledException rather than returning a
            // partial list.
            ct.ThrowIfCancellationRequested();
            list.Add(f);
        }
        return list;
    }

    /// <summary>Rekurzivní výpis podstromu s relativními cestami (režim branch). Vrací jen soubory;
    /// skryté/systémové položky se filtrují i při procházení adresářů.</summary>
    public static List<FileEntry> ListBranch(string root, bool showHidden, bool showSystem, int maxItems, CancellationToken ct = default)
    {
        var skip = (showHidden ? 0 : FileAttributes.Hidden) | (showSystem ? 0 : FileAttributes.System);
        // The root is made absolute so its exact length can be cut off each entry's directory.
        var rootFull = Path.GetFullPath(root);
        var opts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None,
        };
        var fse = new FileSystemEnumerable<FileEntry>(rootFull,
            (ref FileSystemEntry e) =>
            {
                var dir = e.Directory.ToString();
                // For root C:\a and a file in C:\a\b\c, rel becomes "b\c". Files directly in the
                // root get an empty string.
                var rel = dir.Length > rootFull.Length ? dir[rootFull.Length..].TrimStart(Path.DirectorySeparatorChar) : "";
                return new FileEntry(e.FileName.ToString(), e.ToFullPath(), false, e.Length, e.LastWriteTimeUtc.LocalDateTime, e.Attributes)
                { RelativeDirectory = rel };
            }, opts);
        // Only files are returned; directories are still walked, subject to the recurse predicate
        // below.
        fse.ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory && (skip == 0 || (e.Attributes & skip) == 0);
        // A hidden or system folder is not entered at all, so none of its files appear, even files
        // that are not hidden themselves.
        fse.ShouldRecursePredicate = (ref FileSystemEntry e) => skip == 0 || (e.Attributes & skip) == 0;

        var list = new List<FileEntry>();
        foreach (var f in fse)
        {
            ct.ThrowIfCancellationRequested();
            list.Add(f);
            // The listing stops at maxItems and returns a truncated list. Because the check
            // follows the add, a maxItems of 0 or less still yields one item when the tree has any
            // file.
            if (list.Count >= maxItems) break;
        }
        return list;
    }

    /// <summary>Velikost adresáře včetně podstromu (reparse-pointy se nenásledují,
    /// nepřístupné položky se přeskakují). Vrací (bajty, soubory, složky).</summary>
    public static (long bytes, int files, int dirs) DirectorySize(string path, CancellationToken ct = default)
    {
        long bytes = 0;
        int files = 0, dirs = 0;
        var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None };
        var fse = new FileSystemEnumerable<(bool isDir, long size)>(path,
            static (ref FileSystemEntry e) => (e.IsDirectory, e.IsDirectory ? 0L : e.Length), opts);
        // Reparse-point folders are counted but not entered, so linked trees are neither counted
        // twice nor looped through.
        fse.ShouldRecursePredicate = static (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0;
        int n = 0;
        foreach (var (isDir, size) in fse)
        {
            // Cancellation is polled only when the low ten bits of n are zero, i.e. once every
            // 1024 entries, which keeps the check off the per-entry path.
            if ((++n & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
            if (isDir) dirs++;
            else { files++; bytes += size; }
        }
        return (bytes, files, dirs);
    }
}
