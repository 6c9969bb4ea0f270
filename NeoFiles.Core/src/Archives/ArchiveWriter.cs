/*
 * Packs a set of file-source entries into one archive file. The entries are expanded to a flat
 * item list, and each file is streamed through the chosen format writer while a shared
 * ProgressTracker counts bytes and OperationControl pauses or cancels. The output goes to a temp
 * file beside the target, which is renamed over it only on success. After the rename, files of a
 * local source may be deleted when the options ask to move them. CopyAsync and CountingStream are
 * the two ways bytes reach the tracker: one for plain stream copies, one for tar entries whose
 * data the tar writer pulls itself.
 */
using System.Formats.Tar;
using System.IO.Compression;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;

namespace NeoFiles.Core.Archives;

public enum PackFormat { Zip, Tar, TarGz, GZip }

public sealed class PackOptions
{
    public PackFormat Format { get; init; } = PackFormat.Zip;
    /// <summary>
    /// Used for each ZIP entry and for the gzip stream of GZip and TarGz; plain Tar output is not
    /// compressed.
    /// </summary>
    public CompressionLevel Level { get; init; } = CompressionLevel.Optimal;
    public bool Separate { get; init; } = false;
    /// <summary>
    /// Honoured by PackAsync only for local sources, and only after the archive has been renamed
    /// into place.
    /// </summary>
    public bool MoveToArchive { get; init; } = false;
}

/// <summary>
/// Erzeugt ZIP, TAR, TAR.GZ und GZ (BCL). Streaming mit Fortschrittsanzeige,
/// unterstützt Pause/Abbruch. Atomar: schreibt in eine temporäre Datei, benennt erst am Ende um.
/// </summary>
public static class ArchiveWriter
{
    /// <summary>
    /// Maps a format to its file suffix; Zip and any value not listed fall through to ".zip".
    /// </summary>
    public static string Extension(PackFormat f) => f switch
    {
        PackFormat.Tar => ".tar",
        PackFormat.TarGz => ".tar.gz",
        PackFormat.GZip => ".gz",
        _ => ".zip",
    };

    public static async Task<OperationResult> PackAsync(
        IFileSource source, IReadOnlyList<FileEntry> entries, string archivePath,
        PackOptions options, OperationControl ctl, IProgress<OperationProgress>? progress)
    {
        var result = new OperationResult();
        var ct = ctl.Token;
        try
        {
            // Totals start at zero because the item count and size are only known after the
            // expansion below.
            var tracker = new ProgressTracker("Packen", 0, 0, progress, ctl) { Current = "Dateien werden ermittelt …" };
            tracker.Report(true);
            // Parent entries are dropped before expansion, and no filter is passed, so everything
            // under the chosen folders is included.
            var items = await source.ExpandAsync(entries.Where(e => !e.IsParent).ToList(), null, ct).ConfigureAwait(false);
            // Only files count toward the totals, so the percentage follows data bytes and folders
            // add nothing.
            tracker.TotalBytes = items.Where(i => !i.IsDirectory).Sum(i => i.Size);
            tracker.TotalFiles = items.Count(i => !i.IsDirectory);

            // Because the archive is written beside the target, a cancelled or failed run never
            // leaves a partial archive under the final name, and an existing archive stays until
            // the move.
            var temp = archivePath + ".neotmp";
            try
            {
                if (options.Format == PackFormat.GZip)
                {
                    // GZ compresses one stream, so only the first file is packed, and only it is
                    // moved. With no file at all, this throws.
                    var first = items.FirstOrDefault(i => !i.IsDirectory)
                        ?? throw new IOException("GZ kann nur eine einzelne Datei enthalten.");
                    // These streams are disposed at the end of this block, which flushes the gzip
                    // trailer and closes the file before the move below.
                    await using var dst = File.Create(temp);
                    await using var gz = new GZipStream(dst, options.Level);
                    await using var src = await source.OpenReadAsync(first, ct).ConfigureAwait(false);
                    await CopyAsync(src, gz, tracker, ctl).ConfigureAwait(false);
                    result.Files = 1;
                    items = [first];
                }
                else if (options.Format == PackFormat.Zip)
                {
                    await using var dst = File.Create(temp);
                    // Disposing the archive at the end of this block writes the ZIP central
                    // directory and closes the file before the rename.
                    using var zip = new ZipArchive(dst, ZipArchiveMode.Create);
                    foreach (var it in items)
                    {
                        ctl.WaitIfPaused();
                        // ZIP and TAR names use forward slashes whatever separator the source
                        // uses, so "docs\a.txt" becomes "docs/a.txt".
                        var name = it.RelativePath.Replace('\\', '/');
                        if (it.IsDirectory)
                        {
                            // The trailing slash marks the entry as a folder, so empty folders are
                            // kept.
                            zip.CreateEntry(name + "/");
                            result.Folders++;
                            continue;
                        }
                        tracker.Current = it.RelativePath;
                        var entry = zip.CreateEntry(name, options.Level);
                        // ZIP stores DOS timestamps covering only the years 1980 to 2107, and
                        // LastWriteTime throws outside that range; a file dated 1970, for example,
                        // keeps the entry's default time.
                        if (it.Modified.Year >= 1980 && it.Modified.Year < 2108) entry.LastWriteTime = it.Modified;
                        // In Create mode only one entry stream may be open at a time; both streams
                        // are disposed at the end of each iteration, before the next entry is
                        // created.
                        await using var es = entry.Open();
                        await using var src = await source.OpenReadAsync(it, ct).ConfigureAwait(false);
                        await CopyAsync(src, es, tracker, ctl).ConfigureAwait(false);
                        tracker.FilesDone++;
                        result.Files++;
                        result.Bytes += it.Size;
                    }
                }
                else
                {
                    // TAR / TAR.GZ: streaming über TarWriter im PAX-Format.
                    await using var dst = File.Create(temp);
                    // For TarGz the tar data goes through gzip, and disposing the GZipStream also
                    // closes dst.
                    Stream output = options.Format == PackFormat.TarGz
                        ? new GZipStream(dst, options.Level) : dst;
                    // The writer is disposed first and writes its end-of-archive blocks while
                    // output is still open because of leaveOpen; output is disposed afterwards,
                    // which completes the gzip stream.
                    await using (output)
                    await using (var tar = new TarWriter(output, TarEntryFormat.Pax, leaveOpen: true))
                    {
                        foreach (var it in items)
                        {
                            ctl.WaitIfPaused();
                            var name = it.RelativePath.Replace('\\', '/');
                            if (it.IsDirectory)
                            {
                                await tar.WriteEntryAsync(new PaxTarEntry(TarEntryType.Directory, name + "/")
                                    { ModificationTime = it.Modified }, ct).ConfigureAwait(false);
                                result.Folders++;
                                continue;
                            }
                            tracker.Current = it.RelativePath;
                            await using var src = await source.OpenReadAsync(it, ct).ConfigureAwait(false);
                            // Länge muss bekannt sein: bei nicht seekbaren Quellen (FTP) ggf. zwischenpuffern
                            Stream entrySource = src;
                            MemoryStream? buffer = null;
                            // A non-seekable source is read fully into memory first, so a large
                            // file costs its whole size in RAM. Its bytes are only reported once
                            // the tar writer reads the buffer.
                            if (!src.CanSeek)
                            {
                                buffer = new MemoryStream();
                                await src.CopyToAsync(buffer, ct).ConfigureAwait(false);
                                buffer.Position = 0;
                                entrySource = buffer;
                            }
                            // The wrapper reports bytes as the tar writer pulls the data, since no
                            // CopyAsync runs for tar entries.
                            var counting = new CountingStream(entrySource, tracker, ctl);
                            var tarEntry = new PaxTarEntry(TarEntryType.RegularFile, name)
                                { ModificationTime = it.Modified, DataStream = counting };
                            await tar.WriteEntryAsync(tarEntry, ct).ConfigureAwait(false);
                            buffer?.Dispose();
                            tracker.FilesDone++;
                            result.Files++;
                            result.Bytes += it.Size;
                        }
                    }
                }
                // Overwrite replaces an existing archive of the same name; after the move the temp
                // file is gone, so the finally below only removes leftovers.
                File.Move(temp, archivePath, overwrite: true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }

            // Reached only after a successful move, so sources are never deleted when packing
            // failed or was cancelled.
            if (options.MoveToArchive && source.IsLocal)
            {
                foreach (var it in items.Where(i => !i.IsDirectory))
                    LocalSource.DeletePath(it.SourcePath, false);
                // Deleting the longest relative path first removes children before parents, e.g.
                // "a/b" before "a". A non-recursive delete fails on a folder that still holds
                // something, and that IOException is ignored, so the folder stays.
                foreach (var it in items.Where(i => i.IsDirectory).OrderByDescending(i => i.RelativePath.Length))
                    try { Directory.Delete(it.SourcePath, false); } catch (IOException) { }
            }
            tracker.Report(true);
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        // On cancellation any temp file is already removed, Cancelled is set and the counts
        // reached so far are returned; any other exception, such as the GZ one above, reaches the
        // caller.
        return result;
    }

    /// <summary>
    /// Copies in chunks until a read returns 0, checking for pause between chunks and adding each
    /// chunk to the tracker; ctl.Token goes to every read and write.
    /// </summary>
    private static async Task CopyAsync(Stream src, Stream dst, ProgressTracker tracker, OperationControl ctl)
    {
        // A 600 KiB file, for example, is copied as 256, 256 and 88 KiB, which gives three
        // progress updates.
        var buffer = new byte[256 * 1024];
        int n;
        while ((n = await src.ReadAsync(buffer, ctl.Token).ConfigureAwait(false)) > 0)
        {
            ctl.WaitIfPaused();
            await dst.WriteAsync(buffer.AsMemory(0, n), ctl.Token).ConfigureAwait(false);
            tracker.AddBytes(n);
        }
    }

    /// <summary>Zählt die beim Eintrag verbrauchten Bytes und reicht sie an den Fortschritt weiter.</summary>
    private sealed class CountingStream : Stream
    {
        private readonly Stream _inner;
        private readonly ProgressTracker _tracker;
        private readonly OperationControl _ctl;
        public CountingStream(Stream inner, ProgressTracker tracker, OperationControl ctl)
        { _inner = inner; _tracker = tracker; _ctl = ctl; }
        public override bool CanRead => true;
        /// <summary>
        /// CanSeek and Length come from the wrapped stream, so the tar writer sees the real entry
        /// size; for a non-seekable source that is the MemoryStream copy.
        /// </summary>
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }
        public override void Flush() { }
        /// <summary>
        /// Each read first blocks while paused and then reports the bytes actually read, so
        /// progress advances as the entry is consumed.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            _ctl.WaitIfPaused();
            var n = _inner.Read(buffer, offset, count);
            _tracker.AddBytes(n);
            return n;
        }
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
