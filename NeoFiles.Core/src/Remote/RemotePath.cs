/*
 * String helpers for slash-separated remote paths, plus a recursive expansion that lists folders
 * through a given source to turn selected entries into a flat transfer list.
 */
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.Remote;

/// <summary>Remote-Pfade sind Unix-artig. Nur hier gehört die Rechnerei hin.</summary>
internal static class RemotePath {
    /// <summary>
    /// Null or empty becomes the root. Backslashes turn into slashes, a leading slash is added,
    /// repeated slashes collapse, and a trailing slash is trimmed except on the root: a\b//c/ gives
    /// /a/b/c.
    /// </summary>
    public static string Normalize(string? path) {
        if (string.IsNullOrEmpty(path)) return "/";
        path = path.Replace('\\', '/');
        if (!path.StartsWith('/')) path = "/" + path;
        while (path.Contains("//")) path = path.Replace("//", "/");
        return path.Length <= 1 ? path : path.TrimEnd('/');
    }

    /// <summary>
    /// Returns null only for the root. /a/b gives /a, and /a gives / because its last slash is at
    /// index 0.
    /// </summary>
    public static string? Parent(string path) {
        path = Normalize(path);
        if (path == "/") return null;
        var i = path.LastIndexOf('/');
        return i <= 0 ? "/" : path.Substring(0, i);
    }

    /// <summary>
    /// /a/ with x\y gives /a/x/y; Normalize then removes any doubled slash at the join.
    /// </summary>
    public static string Combine(string dir, string name) =>
        Normalize(dir.TrimEnd('/') + "/" + name.Replace('\\', '/'));

    /// <summary>
    /// Flattens remote entries as FTP and SFTP list them: relative paths joined with a backslash,
    /// top-level folders never filtered, a rejected folder skips its subtree.
    /// </summary>
    public static async Task<List<TransferItem>> ExpandAsync(IFileSource source, IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct) {
        var list = new List<TransferItem>();

        // Lists with hidden and system entries shown, whatever the pane settings. Recursion is
        // depth-first, and rel grows as top\sub\file.
        async Task Walk(string dir, string rel) {
            var items = await source.ListAsync(dir, true, true, ct).ConfigureAwait(false);
            foreach (var e in items) {
                var r = rel + "\\" + e.Name;
                if (e.IsDirectory) {
                    if (filter is not null && !filter.IsDirectoryAllowed(e.Name)) continue;
                    // A folder is added before its contents, so its item comes earlier in the list
                    // than anything inside it.
                    list.Add(new TransferItem(r, e.FullPath, true, 0, e.Modified, FileAttributes.None, null));
                    await Walk(e.FullPath, r).ConfigureAwait(false);
                } else if (filter is null || filter.IsMatch(e.Name)) {
                    list.Add(new TransferItem(r, e.FullPath, false, e.Size, e.Modified, FileAttributes.None, null));
                }
            }
        }

        // Parent entries are skipped. Top-level folders bypass the directory filter, but top-level
        // files still have to match it.
        foreach (var e in entries.Where(e => !e.IsParent)) {
            if (e.IsDirectory) {
                list.Add(new TransferItem(e.Name, e.FullPath, true, 0, e.Modified, FileAttributes.None, null));
                await Walk(e.FullPath, e.Name).ConfigureAwait(false);
            } else if (filter is null || filter.IsMatch(e.Name)) {
                list.Add(new TransferItem(e.Name, e.FullPath, false, e.Size, e.Modified, FileAttributes.None, null));
            }
        }
        return list;
    }
}
