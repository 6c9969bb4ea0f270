using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace NeoFiles.Core.Archives;

/// <summary>
/// Der Inhalt eines Archivs als schreibgeschützter Ordner. Pfade: Archivpfad, Trenner, innerer
/// Pfad ("…\a.zip\dir\file.txt"); die Wurzel ist der Archivpfad selbst.
/// </summary>
public sealed class ArchiveSource : IFileSource
{
    private static readonly string[] Extensions =
        [".zip", ".7z", ".rar", ".tar", ".tar.gz", ".tgz", ".gz", ".tar.bz2", ".bz2", ".tar.xz", ".xz"];

    /// <summary>Null for compressed TARs, which SharpCompress reads only front to back.</summary>
    private readonly IArchive? _archive;
    /// <summary>The archive reads one entry at a time.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>Every entry by its inner path (local separator, no trailing separator).</summary>
    private readonly Dictionary<string, IEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public ArchiveSource(string archivePath)
    {
        ArchivePath = Path.GetFullPath(archivePath);
        try
        {
            _archive = ArchiveFactory.OpenArchive(ArchivePath, new ReaderOptions());
            foreach (var e in _archive.Entries) Add(e);
        }
        catch (ArchiveOperationException)
        {
            // tar.gz, tar.bz2, tar.xz: one pass of the reader builds the index.
            using var reader = ReaderFactory.OpenReader(ArchivePath, new ReaderOptions());
            while (reader.MoveToNextEntry()) Add(reader.Entry);
        }
    }

    private void Add(IEntry e) => _entries[InnerKey(KeyOf(e))] = e;

    /// <summary>A .gz packed without a stored name holds its file under the archive's name without ".gz".</summary>
    private string KeyOf(IEntry e) => e.Key is { Length: > 0 } key ? key : Path.GetFileNameWithoutExtension(ArchivePath);

    private string InnerKey(string key) => key.Replace('/', Separator).Replace('\\', Separator).Trim(Separator);

    /// <summary>By extension: the archive types SharpCompress opens.</summary>
    public static bool IsArchiveFile(string path) =>
        Extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    public string ArchivePath { get; }
    public string DisplayName => Path.GetFileName(ArchivePath);
    public bool IsLocal => false;
    public bool CanWrite => false;
    public char Separator => Path.DirectorySeparatorChar;

    /// <summary>The inner path of a path of this source; "" for the archive's root.</summary>
    private string Inner(string path)
    {
        path = path.TrimEnd(Separator);
        return path.Length > ArchivePath.Length && path.StartsWith(ArchivePath, StringComparison.OrdinalIgnoreCase)
            ? path[(ArchivePath.Length + 1)..] : "";
    }

    /// <summary>The direct children of an inner folder, folders that exist only in entry paths included.</summary>
    private List<FileEntry> Children(string inner)
    {
        var prefix = inner.Length == 0 ? "" : inner + Separator;
        var result = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, e) in _entries)
        {
            if (key.Length <= prefix.Length || !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = key[prefix.Length..];
            var cut = rest.IndexOf(Separator);
            var name = cut < 0 ? rest : rest[..cut];
            var full = Combine(inner.Length == 0 ? ArchivePath : Combine(ArchivePath, inner), name);
            if (cut < 0 && !e.IsDirectory)
                result[name] = new FileEntry(name, full, false, e.Size, e.LastModifiedTime ?? DateTime.MinValue, FileAttributes.Archive);
            else if (!result.ContainsKey(name) || cut < 0)
                result[name] = new FileEntry(name, full, true, -1,
                    cut < 0 ? e.LastModifiedTime ?? DateTime.MinValue : DateTime.MinValue, FileAttributes.Directory);
        }
        return result.Values.ToList();
    }

    public Task<List<FileEntry>> ListAsync(string path, bool showHidden, bool showSystem, CancellationToken ct)
        => Task.FromResult(Children(Inner(path)));

    /// <summary>At the root, the folder that holds the archive.</summary>
    public string? GetParent(string path)
    {
        var inner = Inner(path);
        if (inner.Length == 0) return Path.GetDirectoryName(ArchivePath);
        var cut = inner.LastIndexOf(Separator);
        return cut < 0 ? ArchivePath : Combine(ArchivePath, inner[..cut]);
    }

    public string Combine(string directory, string name) => directory.TrimEnd(Separator) + Separator + name;
    public string GetRoot(string path) => ArchivePath;

    public Task<List<TransferItem>> ExpandAsync(IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct)
    {
        var list = new List<TransferItem>();
        void Walk(string inner, string rel)
        {
            var subDirs = new List<FileEntry>();
            foreach (var e in Children(inner))
            {
                ct.ThrowIfCancellationRequested();
                var childRel = rel + Separator + e.Name;
                if (e.IsDirectory)
                {
                    // An excluded folder is skipped with its whole subtree.
                    if (filter is not null && !filter.IsDirectoryAllowed(e.Name)) continue;
                    list.Add(new TransferItem(childRel, e.FullPath, true, 0, e.Modified, e.Attributes));
                    subDirs.Add(e);
                }
                else if (filter is null || filter.IsMatch(e.Name))
                    list.Add(new TransferItem(childRel, e.FullPath, false, e.Size, e.Modified, e.Attributes));
            }
            // Each folder's entry comes before its contents.
            foreach (var d in subDirs) Walk(Inner(d.FullPath), rel + Separator + d.Name);
        }
        foreach (var e in entries)
        {
            if (e.IsParent) continue;
            if (e.IsDirectory)
            {
                // Folders selected at the top level are not filtered.
                list.Add(new TransferItem(e.Name, e.FullPath, true, 0, e.Modified, e.Attributes));
                Walk(Inner(e.FullPath), e.Name);
            }
            else if (filter is null || filter.IsMatch(e.Name))
                list.Add(new TransferItem(e.Name, e.FullPath, false, e.Size, e.Modified, e.Attributes));
        }
        return Task.FromResult(list);
    }

    /// <summary>
    /// Entry streams cannot seek, so the entry is copied into a temporary file that is removed
    /// when the returned stream is closed.
    /// </summary>
    public async Task<Stream> OpenReadAsync(TransferItem item, CancellationToken ct)
    {
        if (!_entries.TryGetValue(Inner(item.SourcePath), out var entry) || entry.IsDirectory)
            throw new FileNotFoundException("Im Archiv nicht gefunden: " + item.SourcePath);
        var temp = Path.Combine(Path.GetTempPath(), "neofiles-" + Guid.NewGuid().ToString("N"));
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
            if (entry is IArchiveEntry archiveEntry)
            {
                await using var es = archiveEntry.OpenEntryStream();
                await es.CopyToAsync(fs, ct).ConfigureAwait(false);
            }
            else
            {
                // Front-to-back archives are read again up to the entry.
                using var reader = ReaderFactory.OpenReader(ArchivePath, new ReaderOptions());
                while (reader.MoveToNextEntry())
                {
                    if (InnerKey(KeyOf(reader.Entry)) != Inner(item.SourcePath)) continue;
                    await using var es = reader.OpenEntryStream();
                    await es.CopyToAsync(fs, ct).ConfigureAwait(false);
                    break;
                }
            }
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
        finally { _lock.Release(); }
        return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.DeleteOnClose);
    }

    public Task<ITransferTarget> OpenTargetAsync(string directory, CancellationToken ct)
        => throw new NotSupportedException("In ein Archiv kann nicht kopiert werden.");

    public Task CreateDirectoryAsync(string path, CancellationToken ct)
        => throw new NotSupportedException("In einem Archiv können keine Ordner angelegt werden.");

    public Task DeleteAsync(TransferItem item, CancellationToken ct)
        => throw new NotSupportedException("Im Archiv kann nicht gelöscht werden.");

    public Task RenameAsync(FileEntry entry, string newName, CancellationToken ct)
        => throw new NotSupportedException("Im Archiv kann nicht umbenannt werden.");

    public void Dispose()
    {
        _archive?.Dispose();
        _lock.Dispose();
    }
}
