/*
 * Scans each root for entries matching the mask and at least MinSize bytes, then narrows them to
 * duplicate groups. Entries are bucketed by size and optionally by case-insensitive name, and
 * buckets of one are dropped. With content comparison, each bucket is split by a SHA-256 of its
 * first 64 KiB and, for larger files, by a SHA-256 of the whole file. Results are sorted by the
 * space the extra copies take.
 */
using System.Security.Cryptography;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.Search;

public sealed class DuplicateOptions
{
    public List<string> Roots { get; init; } = [];
    public string Mask { get; init; } = "*";
    public bool SameSize { get; init; } = true;
    /// <summary>Die Anfänge werden zuerst verglichen (billig), bei Gleichheit der ganze Inhalt</summary>
    public bool SameContent { get; init; } = true;
    /// <summary>Ab dieser Größe (nicht alles vergleichen)</summary>
    public long MinSize { get; init; } = 1;
    public bool SameName { get; init; }
}

/// <summary>Duplikatsuche: gleicher Inhalt = gleiche Hash-Summe (erst über den Anfang, bei großen Dateien über den ganzen Inhalt)</summary>
public static class DuplicateFinder
{
    public static Task<List<List<FileEntry>>> FindAsync(DuplicateOptions o, IProgress<string>? status, CancellationToken ct)
        => Task.Run(() =>
        {
            var mask = new Wildcard(o.Mask);
            var all = new List<FileEntry>();
            foreach (var root in o.Roots)
            {
                status?.Report("Durchsuche " + root);
                foreach (var e in LocalLister.ListBranch(root, true, true, int.MaxValue, ct))
                    if (e.Size >= o.MinSize && mask.IsMatch(e.Name, false))
                        all.Add(new FileEntry(e.Name, e.FullPath, false, e.Size, e.Modified, e.Attributes)
                        { RelativeDirectory = Path.GetDirectoryName(e.FullPath)! });
            }
            // Gruppen: erst nach Größe, darunter nach Name, dann nach Inhalt
            IEnumerable<List<FileEntry>> groups = [all];
            // Content comparison forces size grouping even with SameSize off, since files of
            // different sizes cannot match; with no option set, all entries stay in one group.
            if (o.SameSize || o.SameContent) groups = groups.SelectMany(g => g.GroupBy(f => f.Size).Select(x => x.ToList()));
            if (o.SameName) groups = groups.SelectMany(g => g.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.ToList()));
            var cand = groups.Where(g => g.Count > 1).ToList();
            if (o.SameContent)
            {
                var refined = new List<List<FileEntry>>();
                int n = 0;
                foreach (var g in cand)
                {
                    ct.ThrowIfCancellationRequested();
                    status?.Report($"Vergleiche Inhalte … {++n}/{cand.Count}");
                    // Each file is hashed once here; only prefix-hash groups with at least two
                    // members reach the full-hash stage.
                    foreach (var sub in g.GroupBy(f => Hash(f.FullPath, 65536, ct)).Where(x => x.Count() > 1))
                    {
                        var list = sub.ToList();
                        // Kleine Dateien (≤64 KiB): der Hash deckt schon ihren ganzen Inhalt ab.
                        // Bei großen wird der ganze Inhalt gehasht.
                        if (list[0].Size <= 65536) refined.Add(list);
                        else refined.AddRange(list.GroupBy(f => Hash(f.FullPath, long.MaxValue, ct)).Where(x => x.Count() > 1).Select(x => x.ToList()));
                    }
                }
                cand = refined.Where(g => g.Count > 1 && !g.Any(f => f.FullPath == "")).ToList(); // leere Pfade ⟶ raus
            }
            // Three copies of a 10 MB file score 10 × 2 = 20 MB and come before two copies of a 15
            // MB file, which score 15 MB.
            return cand.OrderByDescending(g => g[0].Size * (g.Count - 1)).ToList();
        }, ct);

    private static string Hash(string path, long maxBytes, CancellationToken ct)
    {
        // Unreadable files get a fresh GUID instead of a hash, so they end up in a group of one
        // and fail the count check.
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[65536];
            long done = 0;
            int read;
            // Each read asks only for the bytes still allowed, so maxBytes 65536 stops after
            // exactly 64 KiB even across short reads; long.MaxValue reads to end of file.
            while (done < maxBytes && (read = s.Read(buf, 0, (int)Math.Min(buf.Length, maxBytes - done))) > 0)
            {
                ct.ThrowIfCancellationRequested();
                h.AppendData(buf, 0, read);
                done += read;
            }
            return Convert.ToHexString(h.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Guid.NewGuid().ToString(); // nie doppelt ⟶ raus
        }
    }
}
