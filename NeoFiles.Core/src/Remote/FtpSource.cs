/*
 * Implements a file source over FTP or FTPS with FluentFTP's async client. ConnectAsync builds and
 * connects the client, and every later FTP command (listing, download, upload, delete, rename)
 * runs through Locked, so only one command uses the shared client at a time. Listings become
 * FileEntry values via ToEntry, and folder trees are flattened by RemotePath.ExpandAsync, which
 * calls back into ListAsync. Reads download into a temporary file and return a local stream.
 * Writes go through the nested Target, which uploads into one fixed remote folder and shares the
 * parent's client and lock.
 */
using FluentFTP;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.Remote;

/// <summary>FTP/FTPS-Connector über FluentFTP – mit Passiv-Modus & TLS.</summary>
public sealed class FtpSource : IFileSource {
    /// <summary>
    /// Created and connected in ConnectAsync and owned by this instance. Every FTP command except
    /// the disconnect in Dispose goes through Locked.
    /// </summary>
    private readonly AsyncFtpClient _client;
    /// <summary>FtpClient ist nicht thread-sicher.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Private, so instances only come from ConnectAsync, which passes an already connected client.
    /// </summary>
    private FtpSource(RemoteConnection conn, AsyncFtpClient client) {
        Connection = conn;
        _client = client;
    }

    public RemoteConnection Connection { get; }
    public string DisplayName => Connection.Scheme + "://" + Connection.Host;
    public bool IsLocal => false;
    public bool CanWrite => true;
    public char Separator => '/';

    public static async Task<FtpSource> ConnectAsync(RemoteConnection conn, RemoteTrust trust, CancellationToken ct) {
        // Explicit and implicit FTPS map to FluentFTP's matching encryption modes, and any other
        // protocol to plain FTP. Passive selects PASV, otherwise AutoActive. Timeouts are in
        // milliseconds: 15 s to connect, 30 s per read.
        var cfg = new FtpConfig {
            EncryptionMode = conn.Protocol switch {
                RemoteProtocol.FtpsExplicit => FtpEncryptionMode.Explicit,
                RemoteProtocol.FtpsImplicit => FtpEncryptionMode.Implicit,
                _ => FtpEncryptionMode.None
            },
            DataConnectionType = conn.Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.AutoActive,
            ConnectTimeout = 15000,
            ReadTimeout = 30000
        };
        // An empty user logs in as anonymous with the password anonymous@, ignoring any stored
        // password. The port comes from EffectivePort.
        var client = new AsyncFtpClient(conn.Host, string.IsNullOrEmpty(conn.User) ? "anonymous" : conn.User,
            string.IsNullOrEmpty(conn.User) ? "anonymous@" : conn.Password, conn.EffectivePort, cfg);
        // A certificate with no policy errors is accepted at once. Any other goes to the trust
        // callback with the host, the subject and issuer text and the error flags. It is rejected
        // when no callback is set.
        client.ValidateCertificate += (_, e) => {
            if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None) {
                e.Accept = true;
                return;
            }
            // Die lokale .NET-Prüfung lehnt selbstsignierte Server-Zertifikate
            // pauschal ab. Darum IMMER die Host/Zertifikat-Abfrage stellen.
            e.Accept = trust.Certificate?.Invoke(conn.Host,
                e.Certificate?.Subject + "\nAusgestellt von: " + e.Certificate?.Issuer, e.PolicyErrors.ToString())
                ?? false;
        };
        // Exceptions from connecting propagate to the caller, and no FtpSource is returned.
        await client.Connect(ct).ConfigureAwait(false);
        return new FtpSource(conn, client);
    }

    /// <summary>
    /// Waits on the single-slot semaphore, honoring ct while waiting, then runs f and releases in
    /// finally. A throwing or cancelled command therefore never leaves the lock held, while a
    /// cancelled wait never took it.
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
    /// Adapts a command without a result to the generic overload by returning a dummy 0.
    /// </summary>
    private Task Locked(Func<Task> f, CancellationToken ct) =>
        Locked(async () => { await f().ConfigureAwait(false); return 0; }, ct);

    /// <summary>
    /// Directories get size -1. The DateTime.MinValue placeholder for an unknown time is kept as is
    /// rather than shifted to local time. Links are flagged IsLink but are not marked as
    /// directories.
    /// </summary>
    private static FileEntry ToEntry(FtpListItem i) => new(
        i.Name,
        RemotePath.Normalize(i.FullName),
        i.Type == FtpObjectType.Directory,
        i.Type == FtpObjectType.Directory ? -1 : i.Size,
        i.Modified == DateTime.MinValue ? DateTime.MinValue : i.Modified.ToLocalTime(),
        FileAttributes.None)
    { IsLink = i.Type == FtpObjectType.Link };

    public Task<List<FileEntry>> ListAsync(string path, bool showHidden, bool showSystem, CancellationToken ct) =>
        Locked(async () => {
            // AllFiles asks the server for hidden entries too; hiding is decided below on the
            // client.
            var items = await _client.GetListing(RemotePath.Normalize(path),
                FtpListOption.AllFiles, ct).ConfigureAwait(false);
            // Drops the . and .. entries. With showHidden false, names starting with a dot are
            // left out as well.
            return items.Where(i => i.Name is not "." and not "..")
                        .Where(i => showHidden || !i.Name.StartsWith('.'))
                        .Select(ToEntry).ToList();
        }, ct);

    public string? GetParent(string path) => RemotePath.Parent(path);
    public string Combine(string directory, string name) => RemotePath.Combine(directory, name);
    public string GetRoot(string path) => "/";

    /// <summary>
    /// Walks folders through ListAsync, so each folder listing takes the lock on its own rather
    /// than holding it for the whole expansion.
    /// </summary>
    public Task<List<TransferItem>> ExpandAsync(IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct) =>
        RemotePath.ExpandAsync(this, entries, filter, ct);

    /// <summary>
    /// Öffnet eine Datei entfernt. Der Connector liefert einen Stream: die Quelle wird in
    /// eine temporäre Datei geladen (FTP ist nicht parallel nutzbar, siehe <see cref="_lock"/>).
    /// Die Temp-Datei wird beim Schließen des Streams gelöscht.
    /// </summary>
    public async Task<Stream> OpenReadAsync(TransferItem item, CancellationToken ct) {
        // The GUID in N format gives a new name per call, so concurrent opens each get their own
        // copy.
        var temp = Path.Combine(Path.GetTempPath(), "neofiles-" + Guid.NewGuid().ToString("N"));

        // The download runs under the lock, but the returned stream reads only the local copy.
        // Callers can hold it open while other FTP calls proceed. A failed download removes its
        // partial copy.
        try {
            await Locked(async () => {
                // FileShare.None keeps other handles off the copy while it is written. The using
                // closes it before the read stream below reopens the file.
                await using var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                // Offset 0 means a full download. A false result becomes an IOException so the
                // catch below removes the file.
                var ok = await _client.DownloadStream(fs, item.SourcePath, 0, null, ct).ConfigureAwait(false);
                if (!ok) throw new IOException("Download fehlgeschlagen: " + item.SourcePath);
            }, ct).ConfigureAwait(false);
        } catch {
            // File.Delete does not throw for a file that was never created, so this also covers
            // failures before the FileStream opened.
            File.Delete(temp);
            throw;
        }

        // DeleteOnClose removes the temp file once this stream is disposed. SequentialScan suits
        // the front-to-back read of a copy.
        return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// No FTP call is made here: the folder is only normalized, and existence is checked per file
    /// later through GetInfoAsync.
    /// </summary>
    public Task<ITransferTarget> OpenTargetAsync(string directory, CancellationToken ct) =>
        Task.FromResult<ITransferTarget>(new Target(this, RemotePath.Normalize(directory)));

    /// <summary>
    /// The true argument makes FluentFTP create missing parent folders too.
    /// </summary>
    public Task CreateDirectoryAsync(string path, CancellationToken ct) =>
        Locked(() => _client.CreateDirectory(RemotePath.Normalize(path), true, ct), ct);

    public Task DeleteAsync(TransferItem item, CancellationToken ct) =>
        Locked(async () => {
            // IsDirectory selects the folder or the file delete command. SourcePath is used as
            // given, without normalizing.
            if (item.IsDirectory) await _client.DeleteDirectory(item.SourcePath, ct).ConfigureAwait(false);
            else await _client.DeleteFile(item.SourcePath, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Renames in place: the new path is the old parent plus newName, so /docs/a.txt with b.txt
    /// becomes /docs/b.txt. The "/" fallback is used when Parent returns null.
    /// </summary>
    public Task RenameAsync(FileEntry entry, string newName, CancellationToken ct) =>
        Locked(() => _client.Rename(entry.FullPath, RemotePath.Combine(RemotePath.Parent(entry.FullPath) ?? "/", newName), ct), ct);

    /// <summary>
    /// Waits at most 2 s for a clean disconnect and ignores its errors, so a dead connection does
    /// not hold up disposal for long. The client is disposed either way.
    /// </summary>
    public void Dispose() {
        try { _client.Disconnect().Wait(2000); } catch { }
        _client.Dispose();
    }

    /// <summary>
    /// Upload side of the source, bound to one normalized folder. Relative paths are joined onto
    /// it, and every call runs under the parent's lock, so uploads and listings on the same
    /// FtpSource do not overlap.
    /// </summary>
    private sealed class Target : ITransferTarget {
        private readonly FtpSource _src;
        private readonly string _dir;
        public Target(FtpSource src, string dir) { _src = src; _dir = dir; }

        /// <summary>
        /// Backslashes become slashes: folder /up with sub\x.txt gives /up/sub/x.txt.
        /// </summary>
        public string GetFullPath(string relativePath) => RemotePath.Combine(_dir, relativePath);

        public Task<TargetInfo> GetInfoAsync(string relativePath, CancellationToken ct) =>
            _src.Locked(async () => {
                var p = GetFullPath(relativePath);
                // Files are checked first and report size and local modified time. If reading the
                // time throws, it stays DateTime.MinValue. The folder check runs only when no file
                // matches.
                if (await _src._client.FileExists(p, ct).ConfigureAwait(false)) {
                    // -1 is what GetFileSize returns when the size cannot be read.
                    var size = await _src._client.GetFileSize(p, -1, ct).ConfigureAwait(false);
                    var mod = DateTime.MinValue;
                    try { mod = (await _src._client.GetModifiedTime(p, ct).ConfigureAwait(false)).ToLocalTime(); } catch { }
                    return new TargetInfo(true, false, size, mod);
                }
                if (await _src._client.DirectoryExists(p, ct).ConfigureAwait(false))
                    return new TargetInfo(true, true);
                // Neither a file nor a folder, so the target does not exist yet.
                return new TargetInfo(false, false);
            }, ct);

        public Task CreateDirectoryAsync(string relativePath, CancellationToken ct) =>
            _src.Locked(() => _src._client.CreateDirectory(GetFullPath(relativePath), true, ct), ct);

        public Task WriteFileAsync(string relativePath, Stream source, TransferItem item, Action<long> progress, CancellationToken ct) =>
            _src.Locked(async () => {
                var p = GetFullPath(relativePath);
                // Overwrite replaces an existing file, and true creates missing remote folders.
                // Each progress report forwards the bytes transferred so far.
                var ok = await _src._client.UploadStream(source, p, FtpRemoteExists.Overwrite, true,
                    new Progress<FtpProgress>(pr => progress(pr.TransferredBytes)), ct).ConfigureAwait(false);
                // Only the Failed status raises an error.
                if (ok == FtpStatus.Failed) throw new IOException("Upload fehlgeschlagen: " + p);
                // FTP kennt kein Upload-auf-Zeit-Stempel. Ohne diesen Aufruf bekommt die
                // Kopie die aktuelle Uhrzeit – und der folgende Abgleich überspringt sie nie.
                if (item.Modified > DateTime.MinValue.AddDays(1)) try {
                    // Times within a day of DateTime.MinValue count as unset and are not sent. The
                    // time is sent as UTC.
                    await _src._client.SetModifiedTime(p, item.Modified.ToUniversalTime(), ct).ConfigureAwait(false);
                } catch { /* Server unterstützt MFMT nicht */ }
            }, ct);

        /// <summary>
        /// Removes a single file; there is no folder handling here.
        /// </summary>
        public Task DeleteAsync(string relativePath, CancellationToken ct) =>
            _src.Locked(() => _src._client.DeleteFile(GetFullPath(relativePath), ct), ct);

        /// <summary>
        /// Nothing to release, since the client belongs to the parent FtpSource.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
