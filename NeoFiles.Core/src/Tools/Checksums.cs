/*
 * Writes and checks checksum list files for a set of files, using CRC32 for .sfv and the
 * platform's incremental hashes for MD5, SHA-1, SHA-256 and SHA-512. Compute streams one file in 1
 * MiB blocks, waiting while paused and reporting each block's size; CreateAsync and VerifyAsync
 * call it once per file and feed a ProgressTracker. Both store and resolve paths relative to the
 * checksum file's directory, and that file's extension selects the hash kind, so Extension and
 * FromExtension must map kinds and extensions the same way.
 */
using System.Security.Cryptography;
using System.Text;
using NeoFiles.Core.Ops;

namespace NeoFiles.Core.Tools;

/// <summary>Prüfsummen-Dateien (.sha256/.sha512/.md5/.sha1/.sfv) erstellen und prüfen.</summary>
public static class Checksums
{
    /// <summary>
    /// Sha256 and any kind not listed here fall through to ".sha256".
    /// </summary>
    public static string Extension(HashKind k) => k switch
    {
        HashKind.Crc32  => ".sfv",
        HashKind.Md5    => ".md5",
        HashKind.Sha1   => ".sha1",
        HashKind.Sha512 => ".sha512",
        _               => ".sha256"
    };

    /// <summary>
    /// Matching ignores case, so "LIST.MD5" gives Md5; any other extension gives null.
    /// </summary>
    public static HashKind? FromExtension(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".sfv"    => HashKind.Crc32,
        ".md5"    => HashKind.Md5,
        ".sha1"   => HashKind.Sha1,
        ".sha256" => HashKind.Sha256,
        ".sha512" => HashKind.Sha512,
        _ => null
    };

    /// <summary>
    /// Returns eight upper-case hex digits for CRC32 and lower-case hex for the others; progress
    /// gets each block's byte count, not a running total.
    /// </summary>
    public static string Compute(string path, HashKind kind, OperationControl? ctl = null, Action<long>? progress = null)
    {
        // FileShare.ReadWrite still lets the file be opened when another process has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);
        var buf = new byte[1024 * 1024];
        int read;
        if (kind == HashKind.Crc32)
        {
            // The running CRC starts at 0 and each block is chained through Crc32.Update, which
            // gives the same result as one call over the whole file.
            uint crc = 0;
            while ((read = fs.Read(buf, 0, buf.Length)) > 0)
            {
                ctl?.WaitIfPaused();
                crc = Crc32.Update(crc, buf.AsSpan(0, read));
                progress?.Invoke(read);
            }
            // "X8" pads to eight digits, so a CRC of 0x1A2B becomes "00001A2B".
            return crc.ToString("X8");
        }
        var alg = kind switch
        {
            HashKind.Md5    => HashAlgorithmName.MD5,
            HashKind.Sha1   => HashAlgorithmName.SHA1,
            HashKind.Sha512 => HashAlgorithmName.SHA512,
            _               => HashAlgorithmName.SHA256
        };
        using var hash = IncrementalHash.CreateHash(alg);
        while ((read = fs.Read(buf, 0, buf.Length)) > 0)
        {
            ctl?.WaitIfPaused();
            hash.AppendData(buf, 0, read);
            progress?.Invoke(read);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Erstellt eine Prüfsummen-Datei für mehrere Dateien.</summary>
    public static Task<OperationResult> CreateAsync(IReadOnlyList<string> files, string checksumFile,
        HashKind kind, OperationControl ctl, IProgress<OperationProgress>? progress)
        => Task.Run(() =>
        {
            // The file system is asked for every file's length up front, to give the tracker its
            // total byte count.
            var res = new OperationResult();
            var baseDir = Path.GetDirectoryName(checksumFile)!;
            var tr = new ProgressTracker("Prüfsummen", files.Sum(f => new FileInfo(f).Length), files.Count, progress, ctl);
            var sb = new StringBuilder();
            // The SFV header starts with ';', which VerifyAsync skips as a comment.
            if (kind == HashKind.Crc32) sb.AppendLine("; erstellt mit NeoFiles");
            try
            {
                foreach (var f in files)
                {
                    tr.Current = Path.GetFileName(f);
                    var hash = Compute(f, kind, ctl, tr.AddBytes);
                    // Paths are stored relative to the checksum file's folder, so a file in a
                    // subfolder is written as, for example, "sub/a.txt" (with the platform's
                    // separator).
                    var rel = Path.GetRelativePath(baseDir, f);
                    // GNU coreutils: "Hash *Datei"
                    sb.AppendLine(kind == HashKind.Crc32 ? $"{rel} {hash}" : $"{hash} *{rel}");
                    tr.FilesDone++;
                    res.Files++;
                }
                // The list is written only after every file has been hashed, as UTF-8 without a
                // BOM; a cancellation leaves no file written.
                File.WriteAllText(checksumFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch (OperationCanceledException) { res.Cancelled = true; }
            // The final report is sent even after a cancellation.
            tr.Report(true);
            return res;
        });

    /// <summary>Prüft eine Prüfsummen-Datei gegen die echten Dateien (relativ zur Prüfsummen-Datei).</summary>
    public static Task<List<VerifyResult>> VerifyAsync(string checksumFile, OperationControl ctl,
        IProgress<OperationProgress>? progress)
        => Task.Run(() =>
        {
            // A checksum file with an unknown extension is read as SHA-256.
            var kind = FromExtension(checksumFile) ?? HashKind.Sha256;
            var baseDir = Path.GetDirectoryName(checksumFile)!;
            // Drops blank lines and lines that begin with ';' or '#'.
            var lines = File.ReadAllLines(checksumFile).Where(l => l.Trim().Length > 0
                                                        && !l.StartsWith(';') && !l.StartsWith('#')).ToList();
            var results = new List<VerifyResult>();
            // The byte total is 0 because Compute is called here without a progress callback, so
            // progress counts files only.
            var tr = new ProgressTracker("Prüfen", 0, lines.Count, progress, ctl);
            foreach (var line in lines)
            {
                ctl.WaitIfPaused();
                string expected, rel;
                int sp;
                if (kind == HashKind.Crc32)      // "Datei HASH"
                {
                    // Splitting at the last space keeps names that contain spaces: "my file.txt
                    // 1A2B3C4D" gives rel "my file.txt" and expected "1A2B3C4D".
                    sp = line.LastIndexOf(' ');
                    // A line with no space is skipped without adding a result.
                    if (sp < 0) continue;
                    rel = line[..sp].Trim();
                    expected = line[(sp + 1)..].Trim();
                }
                else                              // "HASH *Datei"
                {
                    // The hash itself has no spaces, so the first space ends it; TrimStart then
                    // drops the space and '*' before the name, so "abc  *x.bin" gives rel "x.bin".
                    sp = line.IndexOf(' ');
                    if (sp < 0) continue;
                    expected = line[..sp].Trim();
                    rel = line[(sp + 1)..].TrimStart(' ', '*');
                }
                var full = Path.Combine(baseDir, rel);
                tr.Current = rel;
                tr.Report();
                // A missing file is recorded as failed and still counted as done.
                if (!File.Exists(full)) { results.Add(new VerifyResult(rel, false, "Datei fehlt")); tr.FilesDone++; continue; }
                var actual = Compute(full, kind, ctl);
                // The comparison ignores case, so an upper-case hash in the list still matches the
                // lower-case output of Compute.
                results.Add(string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                    ? new VerifyResult(rel, true, "OK")
                    : new VerifyResult(rel, false, "Prüfsumme falsch"));
                tr.FilesDone++;
            }
            tr.Report(true);
            return results;
        });

    public sealed record VerifyResult(string File, bool Ok, string Message);
}
