/*
 * Declares the read and write abstraction over a file location. Entries are listed, expanded into
 * transfer items, and those items are then opened as streams. ITransferTarget is the write side:
 * it is opened on a directory and addressed by relative paths.
 */
using NeoFiles.Core.Model;

namespace NeoFiles.Core.IO;

public interface IBulkReader
{
    /// <summary>Liest viele Dateien über EINE gemeinsame Verbindung; handler verarbeitet jede nach dem Lesen.</summary>
    Task ReadAllAsync(IReadOnlyList<TransferItem> items, Func<TransferItem, Stream, Task> handler, CancellationToken ct);
}

public interface IFileSource : IDisposable
{
    string DisplayName { get; }
    /// <summary>
    /// ArchiveWriter deletes packed sources only when this is true.
    /// </summary>
    bool IsLocal { get; }
    bool CanWrite { get; }
    char Separator { get; }
    Task<List<FileEntry>> ListAsync(string path, bool showHidden, bool showSystem, CancellationToken ct);
    string? GetParent(string path);
    string Combine(string directory, string name);
    string GetRoot(string path);
    /// <summary>
    /// ArchiveWriter passes a null filter here to expand everything under the given entries.
    /// </summary>
    Task<List<TransferItem>> ExpandAsync(IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct);
    Task<Stream> OpenReadAsync(TransferItem item, CancellationToken ct);
    Task<ITransferTarget> OpenTargetAsync(string directory, CancellationToken ct);
    Task CreateDirectoryAsync(string path, CancellationToken ct);
    Task DeleteAsync(TransferItem item, CancellationToken ct);
    Task RenameAsync(FileEntry entry, string newName, CancellationToken ct);
}

public interface ITransferTarget : IAsyncDisposable
{
    Task<TargetInfo?> GetInfoAsync(string relativePath, CancellationToken ct);
    Task CreateDirectoryAsync(string relativePath, CancellationToken ct);
    Task WriteFileAsync(string relativePath, Stream source, TransferItem item, Action<long> progress, CancellationToken ct);
    Task DeleteAsync(string relativePath, CancellationToken ct);
    string GetFullPath(string relativePath);
}
