/*
 * Splits a file into numbered parts and joins such parts back together. SplitAsync copies the
 * source in 1 MiB chunks into base.001, base.002 and so on, each up to partSize bytes. It runs one
 * CRC32 over all bytes and then writes base.crc holding the original name, size and checksum.
 * CombineAsync collects consecutive parts from .001, reads base.crc if it exists, and concatenates
 * the parts into targetDir while computing the same CRC to check the result. Both run on the
 * thread pool and report through a ProgressTracker; a caught OperationCanceledException sets
 * Cancelled instead of faulting the task.
 */
using System.Text;
using NeoFiles.Core.Ops;

namespace NeoFiles.Core.Tools;

public static class FileSplitter
{
    public static Task<OperationResult> SplitAsync(string file, string targetDir, long partSize,
        OperationControl ctl, IProgress<OperationProgress>? progress)
        => Task.Run(() =>
        {
            var r = new OperationResult();
            var fi = new FileInfo(file);
            // The part count is a ceiling division. For example, a 10 MiB file with 4 MiB parts
            // gives (10 + 4 - 1) / 4 = 3. The value is at least 1 even though an empty file makes
            // the loop below write no part.
            var tr = new ProgressTracker("Aufteilen", fi.Length, (int)Math.Max(1, (fi.Length + partSize - 1) / partSize), progress, ctl);
            string basePath = Path.Combine(targetDir, Path.GetFileNameWithoutExtension(file));
            // The CRC is never reset between parts, so it covers the whole original file, the same
            // value CombineAsync computes over the concatenation.
            uint crc = 0;
            try
            {
                using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                var buf = new byte[1 << 20];
                int idx = 0;
                while (src.Position < src.Length)
                {
                    idx++;
                    // The index is padded to three digits; from 1000 on the names grow to four.
                    string part = $"{basePath}.{idx:000}";
                    tr.Current = Path.GetFileName(part);
                    using var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                    long written = 0;
                    while (written < partSize)
                    {
                        ctl.WaitIfPaused();
                        // Each read is capped at the room left in the current part, so a part
                        // never exceeds partSize even when the buffer is larger.
                        int n = src.Read(buf, 0, (int)Math.Min(buf.Length, partSize - written));
                        // End of source ends the current part early, which makes the last part
                        // shorter than partSize.
                        if (n <= 0) break;
                        dst.Write(buf, 0, n);
                        crc = Crc32.Update(crc, buf.AsSpan(0, n));
                        written += n;
                        tr.AddBytes(n);
                    }
                    tr.FilesDone++; r.Files++;
                }
                // The format is three key=value lines with CRLF endings, and the CRC is written as
                // eight uppercase hex digits, which is what CombineAsync parses. This is skipped
                // when cancellation jumps to the catch.
                File.WriteAllText(basePath + ".crc", $"filename={fi.Name}\r\nsize={fi.Length}\r\ncrc32={crc:X8}\r\n", Encoding.ASCII);
            }
            catch (OperationCanceledException) { r.Cancelled = true; }
            // The final report is sent on success and after cancellation alike.
            tr.Report(true);
            return r;
        });

    /// <summary>Fügt Teile ab der ersten Datei (… .001) zusammen; prüft optional per .crc.</summary>
    public static Task<(OperationResult Result, string Output, bool? CrcOk)> CombineAsync(
        string firstPart, string targetDir, OperationControl ctl, IProgress<OperationProgress>? progress)
        => Task.Run(() =>
        {
            var r = new OperationResult();
            // Only the last extension is stripped. For example, "movie.mkv.005" gives base
            // "movie.mkv", so combining always starts at .001 whichever part was chosen.
            string basePath = Path.Combine(Path.GetDirectoryName(firstPart)!, Path.GetFileNameWithoutExtension(firstPart));
            var parts = new List<string>();
            // Probing stops at the first missing number, so a gap such as .001, .002, .004
            // combines only the first two parts.
            for (int i = 1; i < 100000; i++)
            {
                string p = $"{basePath}.{i:000}";
                if (!File.Exists(p)) break;
                parts.Add(p);
            }
            // Because this throws inside Task.Run, it faults the returned task rather than
            // returning a result.
            if (parts.Count == 0) throw new FileNotFoundException("Keine Teildateien (.001, .002 …) gefunden.");

            string name = Path.GetFileName(basePath);
            long? wantLen = null;
            uint? wantCrc = null;
            string crcFile = basePath + ".crc";
            if (File.Exists(crcFile))
                foreach (var line in File.ReadAllLines(crcFile))
                {
                    // Splitting at the first '=' only lets the value itself contain '='.
                    var kv = line.Split('=', 2);
                    if (kv.Length != 2) continue;
                    if (kv[0].Trim().Equals("filename", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the last path segment of the stored name is kept, and empty, "."
                        // and ".." are ignored, so the output is created directly in targetDir.
                        string fn = Path.GetFileName(kv[1].Trim());
                        if (fn.Length > 0 && fn != "." && fn != "..") name = fn;
                    }
                    // Unparsable values leave the expectation null, and a repeated key overwrites
                    // an earlier one.
                    if (kv[0].Trim().Equals("size", StringComparison.OrdinalIgnoreCase) && long.TryParse(kv[1].Trim(), out var s)) wantLen = s;
                    if (kv[0].Trim().Equals("crc32", StringComparison.OrdinalIgnoreCase) &&
                        uint.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.HexNumber, null, out var c)) wantCrc = c;
                }

            string output = Path.Combine(targetDir, name);
            // The total byte count for progress is summed from the part sizes before copying
            // starts.
            var tr = new ProgressTracker("Zusammenfügen", parts.Sum(p => new FileInfo(p).Length), parts.Count, progress, ctl);
            uint crc = 0;
            try
            {
                // FileMode.Create overwrites an existing file with the same name.
                using var dst = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                var buf = new byte[1 << 20];
                foreach (var part in parts)
                {
                    tr.Current = Path.GetFileName(part);
                    using var src = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        ctl.WaitIfPaused();
                        dst.Write(buf, 0, n);
                        crc = Crc32.Update(crc, buf.AsSpan(0, n));
                        tr.AddBytes(n);
                    }
                    tr.FilesDone++;
                }
                // Files counts the single combined output and stays 0 when cancelled.
                r.Files = 1;
            }
            catch (OperationCanceledException) { r.Cancelled = true; }
            tr.Report(true);
            // The result is null when no crc32 was read, even if a size was. Otherwise it is true
            // only when the CRC matches and, if a size was given, the written file's length
            // matches too.
            bool? ok = wantCrc is null ? null : (wantCrc == crc && (wantLen is null || wantLen == new FileInfo(output).Length));
            return (r, output, ok);
        });
}
