/*
 * Implements IFileSource for the local disk. Listing runs LocalLister on a worker thread;
 * ExpandAsync flattens a selection into TransferItems with relative paths; reading, deleting and
 * renaming act directly on full paths. Writes go through the nested LocalTarget, which resolves
 * relative paths under one destination directory and copies a source stream into each file with a
 * 1 MiB buffer. The class keeps no state, so the shared Instance can serve every caller and
 * Dispose has nothing to release.
 */
using NeoFiles.Core.Model;

namespace NeoFiles.Core.IO;

public sealed class LocalSource : IFileSource
{
    public static readonly LocalSource Instance = new();
    public string DisplayName => "Lokal";
    public bool IsLocal => true;
    public bool CanWrite => true;
    public char Separator => Path.DirectorySeparatorChar;

    public Task<List<FileEntry>> ListAsync(string path, bool showHidden, bool showSystem, CancellationToken ct)
        => Task.Run(() => LocalLister.List(path, showHidden, showSystem, ct), ct);

    public string? GetParent(string path)
    {
        // Trailing separators are removed first. Otherwise "C:\dir\" would give "C:\dir" as its
        // own parent instead of "C:\".
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A path made only of separators, such as "\", has no parent.
        if (trimmed.Length == 0) return null;
        // A bare drive such as "C:" gets a backslash so it is handled as a root, which has no
        // parent. "C:\dir\sub" yields "C:\dir".
        return Path.GetDirectoryName(trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + "\\" : trimmed);
    }

    public string Combine(string directory, string name) => Path.Combine(directory, name);
    /// <summary>
    /// Falls back to the path itself when it has no root.
    /// </summary>
    public string GetRoot(string path) => Path.GetPathRoot(path) ?? path;

    public Task<List<TransferItem>> ExpandAsync(IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct)
        => Task.Run(() =>
        {
            var list = new List<TransferItem>();
            foreach (var e in entries)
            {
                // Entries flagged IsParent are never expanded or transferred.
                if (e.IsParent) continue;
                if (e.IsDirectory)
                {
                    // A selected directory is added before its contents and regardless of the
                    // filter, so the item order always has a folder ahead of the files inside it.
                    list.Add(new TransferItem(e.Name, e.FullPath, true, 0, e.Modified, e.Attributes));
                    // A linked directory is transferred as an empty folder; its contents are not
                    // followed.
                    if (!e.IsLink) ExpandDirectory(e.FullPath, e.Name, filter, list, ct);
                }
                else if (filter is null || filter.IsMatch(e.Name))
                {
                    list.Add(new TransferItem(e.Name, e.FullPath, false, e.Size, e.Modified, e.Attributes));
                }
            }
            return list;
        }, ct);

    /// <summary>
    /// Adds every child of dir with a path relative to the selection and recurses depth-first. All
    /// entries of one folder are added before any entries of its subfolders, so each folder still
    /// precedes its contents.
    /// </summary>
    private static void ExpandDirectory(string dir, string rel, Wildcard? filter, List<TransferItem> list, CancellationToken ct)
    {
        var di = new DirectoryInfo(dir);
        IEnumerable<FileSystemInfo> items;
        try
        {
            items = di.EnumerateFileSystemInfos("*", new EnumerationOptions
            { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None });
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return; }

        var subDirs = new List<DirectoryInfo>();
        foreach (var fsi in items)
        {
            ct.ThrowIfCancellationRequested();
            // For rel "Docs\img" and a file "a.png", childRel becomes "Docs\img\a.png" on Windows.
            var childRel = rel + Path.DirectorySeparatorChar + fsi.Name;
            if (fsi is DirectoryInfo sub)
            {
                // Directories are tested only against the backslash-terminated exclude masks.
                // Ordinary include masks like "*.txt" therefore never hide a folder.
                if (filter is not null && !filter.IsDirectoryAllowed(sub.Name)) continue;
                list.Add(new TransferItem(childRel, sub.FullName, true, 0, sub.LastWriteTime, sub.Attributes));
                // Reparse-point subfolders are listed but not entered.
                if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) subDirs.Add(sub);
            }
            else if (fsi is FileInfo f)
            {
                if (filter is not null && !filter.IsMatch(f.Name)) continue;
                list.Add(new TransferItem(childRel, f.FullName, false, f.Length, f.LastWriteTime, f.Attributes));
            }
        }
        foreach (var sub in subDirs)
            ExpandDirectory(sub.FullName, rel + Path.DirectorySeparatorChar + sub.Name, filter, list, ct);
    }

    /// <summary>
    /// The read share flags let other processes keep writing to or deleting the file while it is
    /// copied. The 1 MiB buffer and sequential-scan hint suit one front-to-back pass.
    /// </summary>
    public Task<Stream> OpenReadAsync(TransferItem item, CancellationToken ct)
        => Task.FromResult<Stream>(new FileStream(item.SourcePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan));

    public Task<ITransferTarget> OpenTargetAsync(string directory, CancellationToken ct)
        => Task.FromResult<ITransferTarget>(new LocalTarget(directory));

    public Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        Directory.CreateDirectory(path);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(TransferItem item, CancellationToken ct)
        => Task.Run(() => DeletePath(item.SourcePath, item.IsDirectory), ct);

    /// <summary>
    /// A missing path is ignored, and a read-only attribute is cleared before deleting. A directory
    /// is removed only if empty, so its contents must be deleted first or Delete throws.
    /// </summary>
    public static void DeletePath(string path, bool isDirectory)
    {
        if (isDirectory)
        {
            var di = new DirectoryInfo(path);
            if (!di.Exists) return;
            if ((di.Attributes & FileAttributes.ReadOnly) != 0) di.Attributes &= ~FileAttributes.ReadOnly;
            di.Delete(false);   // jen prázdný adresář
        }
        else
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return;
            if (fi.IsReadOnly) fi.IsReadOnly = false;
            fi.Delete();
        }
    }

    /// <summary>
    /// Files are moved with overwrite off, so an existing file with the new name makes File.Move
    /// throw.
    /// </summary>
    public Task RenameAsync(FileEntry entry, string newName, CancellationToken ct)
    {
        // The new name stays in the entry's current folder.
        var newPath = Path.Combine(Path.GetDirectoryName(entry.FullPath)!, newName);
        if (entry.IsDirectory)
        {
            if (string.Equals(entry.FullPath, newPath, StringComparison.OrdinalIgnoreCase))
            {
                // jen změna velikosti písmen – přejmenování přes dočasné jméno
                var tmp = newPath + ".~neo" + Guid.NewGuid().ToString("N")[..6];
                // If the second move fails, the folder remains under the temporary name, e.g.
                // "Docs.~neo3f9a1c".
                Directory.Move(entry.FullPath, tmp);
                Directory.Move(tmp, newPath);
            }
            else Directory.Move(entry.FullPath, newPath);
        }
        else File.Move(entry.FullPath, newPath, overwrite: false);
        return Task.CompletedTask;
    }

    public void Dispose() { }

    /// <summary>Cíl pro zápis do lokálního adresáře, bufferování po 1 MB.</summary>
    private sealed class LocalTarget : ITransferTarget
    {
        /// <summary>
        /// Destination root that every relative path is resolved under.
        /// </summary>
        private readonly string _dir;
        public LocalTarget(string dir) => _dir = dir;
        /// <summary>
        /// relativePath may contain separators, as produced by ExpandDirectory; the remote sources
        /// join theirs with a backslash, which becomes the local separator.
        /// </summary>
        public string GetFullPath(string relativePath) => Path.Combine(_dir, relativePath.Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// A file takes precedence over a directory of the same name. A missing path reports not
        /// existing, with size 0 and a default time.
        /// </summary>
        public Task<TargetInfo> GetInfoAsync(string relativePath, CancellationToken ct)
        {
            var p = GetFullPath(relativePath);
            if (File.Exists(p))
            {
                var fi = new FileInfo(p);
                return Task.FromResult(new TargetInfo(true, false, fi.Length, fi.LastWriteTime));
            }
            if (Directory.Exists(p))
                return Task.FromResult(new TargetInfo(true, true, 0, Directory.GetLastWriteTime(p)));
            return Task.FromResult(new TargetInfo(false, false, 0, default));
        }

        public Task CreateDirectoryAsync(string relativePath, CancellationToken ct)
        {
            Directory.CreateDirectory(GetFullPath(relativePath));
            return Task.CompletedTask;
        }

        public async Task WriteFileAsync(string relativePath, Stream source, TransferItem item,
            Action<long> progress, CancellationToken ct)
        {
            var path = GetFullPath(relativePath);
            // Parent folders of nested paths such as "Docs\img\a.png" are created on demand.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // existující read-only soubor by Create odmítl → shodit atribut
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);

            // FileMode.Create truncates any existing file. No sharing is allowed while it is
            // written.
            await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // předalokace proti fragmentaci
            if (item.Size > 0) fs.SetLength(item.Size);

            var buffer = new byte[1024 * 1024];   // 1 MiB buffer
            long done = 0;
            int n;
            // After each chunk, progress receives the cumulative number of bytes written, not the
            // chunk size.
            while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                progress(done);
            }
            // If the source yields fewer bytes than item.Size, the preallocated length is trimmed
            // back. For example, Size 10 MB with 6 MB read leaves a 6 MB file.
            if (fs.Length != done) fs.SetLength(done);
            // Closing flushes any buffered data before the timestamp is set, so a later flush
            // cannot overwrite the restored time.
            fs.Close();
            // A Modified within a day of DateTime.MinValue counts as unset, and the file keeps the
            // time of the write.
            if (item.Modified > DateTime.MinValue.AddDays(1))
                File.SetLastWriteTime(path, item.Modified);
        }

        public Task DeleteAsync(string relativePath, CancellationToken ct)
        {
            var p = GetFullPath(relativePath);
            // Unlike DeletePath, a directory here is removed together with everything under it.
            if (Directory.Exists(p)) Directory.Delete(p, recursive: true);
            else DeletePath(p, false);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
