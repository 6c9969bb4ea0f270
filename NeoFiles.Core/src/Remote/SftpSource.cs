/*
 * Presents a remote tree as a writable IFileSource over one SSH.NET SftpClient, which ConnectAsync
 * opens and authenticates. Every call that touches the client, from the source and from the Target
 * it hands out, runs inside Locked, so the connection carries one request at a time. Reads
 * download into a temporary file, and writes go through Target, which creates missing folders,
 * uploads with overwrite and copies the modification time. Paths pass through RemotePath.Normalize
 * before they reach the client.
 */
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace NeoFiles.Core.Remote;

/// <summary>SFTP-Connector über SSH.NET – Host-Schlüssel nur nach Rückfrage, Kennwort oder Schlüsseldatei.</summary>
public sealed class SftpSource : IFileSource {
    private readonly SftpClient _client;
    /// <summary>One operation at a time on the connection, as in FtpSource.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Private: instances come only from ConnectAsync, with a client that is already connected.
    /// </summary>
    private SftpSource(RemoteConnection conn, SftpClient client) {
        Connection = conn;
        _client = client;
    }

    public RemoteConnection Connection { get; }
    public string DisplayName => "sftp://" + Connection.Host;
    public bool IsLocal => false;
    public bool CanWrite => true;
    public char Separator => '/';

    /// <summary>
    /// The host key is accepted only when trust.HostKey says so; without a callback it is
    /// refused. With PrivateKeyFile the key logs in and the password opens an encrypted key.
    /// </summary>
    public static async Task<SftpSource> ConnectAsync(RemoteConnection conn, RemoteTrust trust, CancellationToken ct) {
        // Without a key file the password logs in; with one, an empty password opens the key as it
        // is and a non-empty one decrypts it.
        AuthenticationMethod auth = string.IsNullOrEmpty(conn.PrivateKeyFile)
            ? new PasswordAuthenticationMethod(conn.User, conn.Password)
            : new PrivateKeyAuthenticationMethod(conn.User, string.IsNullOrEmpty(conn.Password)
                ? new PrivateKeyFile(conn.PrivateKeyFile) : new PrivateKeyFile(conn.PrivateKeyFile, conn.Password));
        // Fifteen seconds are allowed for the connection.
        var client = new SftpClient(new ConnectionInfo(conn.Host, conn.EffectivePort, conn.User, auth) { Timeout = TimeSpan.FromSeconds(15) });
        // Asked during the handshake with the SHA-256 fingerprint; a missing callback refuses the
        // key, and the connect then fails.
        client.HostKeyReceived += (_, e) =>
            e.CanTrust = trust.HostKey?.Invoke(conn.Host, conn.EffectivePort, e.FingerPrintSHA256) ?? false;
        try {
            await client.ConnectAsync(ct).ConfigureAwait(false);
        } catch {
            // A failed connect disposes the client before the error is passed on.
            client.Dispose();
            throw;
        }
        return new SftpSource(conn, client);
    }

    /// <summary>
    /// Waits for the single slot, honouring ct while waiting, and releases it even when f throws.
    /// </summary>
    private async Task<T> Locked<T>(Func<Task<T>> f, CancellationToken ct) {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try {
            return await f().ConfigureAwait(false);
        } finally {
            _lock.Release();
        }
    }

    /// <summary>
    /// Wraps f in the generic form with a dummy result of 0.
    /// </summary>
    private Task Locked(Func<Task> f, CancellationToken ct) =>
        Locked(async () => { await f().ConfigureAwait(false); return 0; }, ct);

    /// <summary>Directories get size -1; times are local.</summary>
    private static FileEntry ToEntry(ISftpFile f) => new(
        f.Name, RemotePath.Normalize(f.FullName), f.IsDirectory, f.IsDirectory ? -1 : f.Length,
        f.LastWriteTimeUtc.ToLocalTime(), FileAttributes.None)
    { IsLink = f.IsSymbolicLink };

    public Task<List<FileEntry>> ListAsync(string path, bool showHidden, bool showSystem, CancellationToken ct) =>
        Locked(async () => {
            var list = new List<FileEntry>();
            await foreach (var f in _client.ListDirectoryAsync(RemotePath.Normalize(path), ct).ConfigureAwait(false)) {
                // "." and ".." are always dropped, and dot names count as hidden; showSystem has
                // no effect here.
                if (f.Name is "." or ".." || (!showHidden && f.Name.StartsWith('.'))) continue;
                list.Add(ToEntry(f));
            }
            return list;
        }, ct);

    public string? GetParent(string path) => RemotePath.Parent(path);
    public string Combine(string directory, string name) => RemotePath.Combine(directory, name);
    public string GetRoot(string path) => "/";

    public Task<List<TransferItem>> ExpandAsync(IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct) =>
        RemotePath.ExpandAsync(this, entries, filter, ct);

    /// <summary>Downloads into a temporary file that is removed when the stream is closed.</summary>
    public async Task<Stream> OpenReadAsync(TransferItem item, CancellationToken ct) {
        var temp = Path.Combine(Path.GetTempPath(), "neofiles-" + Guid.NewGuid().ToString("N"));
        try {
            // The download holds the lock for its whole length, so other calls on this source wait
            // until it is done.
            await Locked(async () => {
                await using var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                await _client.DownloadFileAsync(RemotePath.Normalize(item.SourcePath), fs, ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
        } catch {
            // Removes the partial file after a failure or cancellation before rethrowing.
            File.Delete(temp);
            throw;
        }
        // DeleteOnClose removes the temporary file once the caller disposes the stream.
        return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.DeleteOnClose);
    }

    public Task<ITransferTarget> OpenTargetAsync(string directory, CancellationToken ct) =>
        Task.FromResult<ITransferTarget>(new Target(this, RemotePath.Normalize(directory)));

    /// <summary>
    /// CreateDirectoriesAsync takes no lock itself; the semaphore is not reentrant, so it is only
    /// called from inside Locked.
    /// </summary>
    public Task CreateDirectoryAsync(string path, CancellationToken ct) =>
        Locked(() => CreateDirectoriesAsync(RemotePath.Normalize(path), ct), ct);

    /// <summary>Creates path and every missing folder above it; call under the lock.</summary>
    private async Task CreateDirectoriesAsync(string path, CancellationToken ct) {
        var current = "";
        // Each prefix is checked in turn: for "/a/b", "/a" is created if missing and then "/a/b".
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
            current += "/" + part;
            if (!await _client.ExistsAsync(current, ct).ConfigureAwait(false))
                await _client.CreateDirectoryAsync(current, ct).ConfigureAwait(false);
        }
    }

    /// <summary>A folder is empty by then: the copy engine deletes its contents first.</summary>
    public Task DeleteAsync(TransferItem item, CancellationToken ct) =>
        Locked(() => item.IsDirectory
            ? _client.DeleteDirectoryAsync(RemotePath.Normalize(item.SourcePath), ct)
            : _client.DeleteFileAsync(RemotePath.Normalize(item.SourcePath), ct), ct);

    /// <summary>
    /// The new name stays in the same parent folder, or in "/" when there is no parent.
    /// </summary>
    public Task RenameAsync(FileEntry entry, string newName, CancellationToken ct) =>
        Locked(() => _client.RenameFileAsync(entry.FullPath,
            RemotePath.Combine(RemotePath.Parent(entry.FullPath) ?? "/", newName), ct), ct);

    public void Dispose() {
        // Disconnect errors are ignored so that the client and the lock are still disposed.
        try { _client.Disconnect(); } catch { }
        _client.Dispose();
        _lock.Dispose();
    }

    /// <summary>Shares the source's client and lock, like FtpSource's target.</summary>
    private sealed class Target(SftpSource src, string dir) : ITransferTarget {
        /// <summary>
        /// The relative path is joined under the target folder.
        /// </summary>
        public string GetFullPath(string relativePath) => RemotePath.Combine(dir, relativePath);

        public Task<TargetInfo?> GetInfoAsync(string relativePath, CancellationToken ct) =>
            src.Locked<TargetInfo?>(async () => {
                var p = GetFullPath(relativePath);
                // A missing path yields a TargetInfo that does not exist, not an error.
                if (!await src._client.ExistsAsync(p, ct).ConfigureAwait(false)) return new TargetInfo(false, false);
                var a = await src._client.GetAttributesAsync(p, ct).ConfigureAwait(false);
                // Folders report a size of 0.
                return new TargetInfo(true, a.IsDirectory, a.IsDirectory ? 0 : a.Size, a.LastWriteTimeUtc.ToLocalTime());
            }, ct);

        public Task CreateDirectoryAsync(string relativePath, CancellationToken ct) =>
            src.Locked(() => src.CreateDirectoriesAsync(GetFullPath(relativePath), ct), ct);

        /// <summary>Overwrites, creates missing parent folders and sets the modification time from the item.</summary>
        public Task WriteFileAsync(string relativePath, Stream source, TransferItem item, Action<long> progress, CancellationToken ct) =>
            src.Locked(async () => {
                var p = GetFullPath(relativePath);
                // Missing parents are created under the same lock, through the helper that does
                // not lock.
                await src.CreateDirectoriesAsync(RemotePath.Parent(p) ?? "/", ct).ConfigureAwait(false);
                // progress receives the running byte total, as from the other targets.
                await src._client.UploadFileAsync(source, p, true,
                    new SyncProgress(r => progress((long)r.TotalBytesUploaded)), ct).ConfigureAwait(false);
                // A time within one day of DateTime.MinValue is treated as unknown and left as the
                // upload set it.
                if (item.Modified > DateTime.MinValue.AddDays(1))
                    src._client.SetLastWriteTimeUtc(p, item.Modified.ToUniversalTime());
            }, ct);

        public Task DeleteAsync(string relativePath, CancellationToken ct) =>
            src.Locked(() => src._client.DeleteFileAsync(GetFullPath(relativePath), ct), ct);

        /// <summary>
        /// Nothing to release: the client and the lock belong to the source.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Reports on the uploading thread, so the total is handed on before the upload returns.</summary>
    private sealed class SyncProgress(Action<UploadFileProgressReport> report) : IProgress<UploadFileProgressReport> {
        /// <summary>
        /// Calls the action at once, on the thread that reports, so each total arrives before the
        /// upload call returns.
        /// </summary>
        public void Report(UploadFileProgressReport value) => report(value);
    }
}
