/*
 * Walks one or more root directories depth-first on a background task and returns the reader of a
 * bounded channel at once. Each entry is filtered by name (regex or wildcard), attributes,
 * modification date, size and optionally content, and matches are written to the channel.
 * Cancellation completes the channel normally, while other exceptions complete it with that error
 * for the reader. TextMatcher compiles the text options into one regex and scans files or streams
 * in chunks. ArchiveSearch applies the name, size and text filters to entries inside archive
 * files.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.Search;

/// <summary>
/// Rekursive Suche im Dateisystem (oder auf einem Datenträger-Stamm samt versteckten
/// Ordnern). Läuft als Producer-Task und liefert Treffer über einen ChannelReader.
/// </summary>
public static class FileSearch
{
    public static ChannelReader<FileEntry> Start(SearchOptions o, IProgress<string>? currentDir, CancellationToken ct)
    {
        // A capacity of 4096 makes the writer wait when the consumer lags, which keeps memory
        // bounded.
        var channel = Channel.CreateBounded<FileEntry>(new BoundedChannelOptions(4096) { SingleWriter = true });

        _ = Task.Run(async () =>
        {
            try
            {
                var nameRegex = o.NameIsRegex
                    ? new Regex(o.NamePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    : null;
                var mask = o.NameIsRegex ? null : new Wildcard(o.NamePattern);
                // "??" binds looser than "||", so a regex decides alone. Otherwise the wildcard
                // decides, and a directory also passes when the mask reports MatchesEverything.
                bool NameOk(string name, bool dir) =>
                    nameRegex?.IsMatch(name) ?? mask!.IsMatch(name, false) || (dir && mask!.MatchesEverything);

                var text = string.IsNullOrEmpty(o.ContainsText) ? null : TextMatcher.Create(o);

                foreach (var root in o.Roots)
                {
                    // An explicit stack replaces recursion, and depth counts levels below the
                    // root. Subfolders are queued only while depth < MaxDepth, so MaxDepth 0
                    // searches the root alone.
                    var stack = new Stack<(string Path, int Depth)>();
                    stack.Push((root, 0));
                    while (stack.Count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        var (dir, depth) = stack.Pop();
                        currentDir?.Report(dir);

                        List<FileEntry> entries;
                        // Folders that raise access, I/O or security errors are skipped without
                        // any report.
                        try { entries = LocalLister.List(dir, o.SearchHidden, o.SearchHidden, ct); }
                        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { continue; }

                        var subdirs = new List<string>();
                        foreach (var e in entries)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (e.IsDirectory)
                            {
                                // Linked directories are listed but never descended into.
                                if (!e.IsLink && depth < o.MaxDepth) subdirs.Add(e.FullPath);
                                // Directories are reported only when no content text and no size
                                // limits are set, since those criteria apply only to files.
                                if (o.IncludeDirectories && text is null && NameOk(e.Name, true)
                                    && AttrOk(e, o) && DateOk(e, o) && o.MinSize is null && o.MaxSize is null)
                                    await channel.Writer.WriteAsync(WithRel(e, root), ct).ConfigureAwait(false);
                                continue;
                            }

                            // Archiv-Inhalte zuerst (Treffer gehören zum Archiv-Ordner)
                            if (o.SearchInArchives && ArchiveSearch.IsSearchable(e.FullPath))
                            {
                                // Archive contents are emitted whether or not the archive file
                                // itself passes the filters. The attribute and date filters are
                                // not applied to them.
                                foreach (var hit in ArchiveSearch.Find(e.FullPath, n => NameOk(n, false), o, ct))
                                    await channel.Writer.WriteAsync(hit, ct).ConfigureAwait(false);
                            }

                            if (!o.IncludeFiles || !NameOk(e.Name, false) || !AttrOk(e, o) || !DateOk(e, o)) continue;
                            if (o.MinSize is { } minS && e.Size < minS) continue;
                            if (o.MaxSize is { } maxS && e.Size > maxS) continue;

                            if (text is not null)
                            {
                                bool found;
                                try { found = text.FileContains(e.FullPath, ct); }
                                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                                // Normally a file is skipped when the text is absent. With
                                // TextNegate it is skipped when the text is present. Unreadable
                                // files are skipped.
                                if (found == o.TextNegate) continue;
                            }

                            await channel.Writer.WriteAsync(WithRel(e, root), ct).ConfigureAwait(false);
                        }

                        // Unterordner in Anzeigereihenfolge durchsuchen
                        for (int i = subdirs.Count - 1; i >= 0; i--) stack.Push((subdirs[i], depth + 1));
                    }
                }
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                // An error such as an invalid name regex reaches the reader as the completion
                // error.
                channel.Writer.TryComplete(ex is OperationCanceledException ? null : ex);
            }
        }, ct);

        return channel.Reader;
    }

    private static FileEntry WithRel(FileEntry e, string root)
    {
        var rel = Path.GetDirectoryName(e.FullPath) ?? "";
        return new FileEntry(e.Name, e.FullPath, e.IsDirectory, e.Size, e.Modified, e.Attributes) { RelativeDirectory = rel, IsLink = e.IsLink };
    }

    /// <summary>
    /// Every required attribute bit must be set. A value of 0 passes all entries.
    /// </summary>
    private static bool AttrOk(FileEntry e, SearchOptions o) =>
        (e.Attributes & o.AttributesRequired) == o.AttributesRequired;

    /// <summary>
    /// Both bounds are inclusive, and a null bound is ignored.
    /// </summary>
    private static bool DateOk(FileEntry e, SearchOptions o) =>
        (o.ModifiedAfter is not { } a || e.Modified >= a) && (o.ModifiedBefore is not { } b || e.Modified <= b);
}

/// <summary>Prüft, ob eine Datei/ein Stream den (ggf. Regex-) Suchtext in einem passenden Encoding enthält.</summary>
public sealed class TextMatcher
{
    private readonly Regex _regex;
    private readonly Encoding[] _encodings;

    private TextMatcher(Regex regex, Encoding[] encodings) { _regex = regex; _encodings = encodings; }

    public static TextMatcher Create(SearchOptions o)
    {
        var pat = o.TextIsRegex ? o.ContainsText : Regex.Escape(o.ContainsText);
        // \b only takes effect where the text begins or ends with a word character.
        if (o.TextWholeWord) pat = $@"\b{pat}\b";
        var opts = RegexOptions.Multiline | (o.TextMatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        // Without an explicit encoding, the file is tried as UTF-8, UTF-16 little-endian and
        // Latin-1 in turn.
        var encs = o.TextEncoding is not null ? new[] { o.TextEncoding } : new[] { Encoding.UTF8, Encoding.Unicode, Encoding.Latin1 };
        return new TextMatcher(new Regex(pat, opts), encs);
    }

    /// <summary>Prüft eine Datei nacheinander in allen Encodings; nur bei UTF-8 wird eine BOM ausgewertet.</summary>
    public bool FileContains(string path, CancellationToken ct)
    {
        foreach (var enc in _encodings)
        {
            // The file is reopened for each encoding, and the loop stops at the first encoding
            // that matches.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);
            // BOM detection is on only for the UTF-8 pass, so that pass reads a file with a UTF-16
            // BOM as UTF-16.
            using var sr = new StreamReader(fs, enc, detectEncodingFromByteOrderMarks: enc == Encoding.UTF8);
            if (StreamContains(sr, ct)) return true;
        }
        return false;
    }

    public bool StreamContains(TextReader reader, CancellationToken ct)
    {
        var buf = new char[64 * 1024];
        // The carry is prepended to each new chunk, so a match spanning a 64K boundary is still
        // found if it fits within the last 512 characters plus the new chunk.
        string carry = ""; // Überlappung gegen Treffer an Chunk-Grenzen
        int n;
        while ((n = reader.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = carry + new string(buf, 0, n);
            if (_regex.IsMatch(chunk)) return true;
            carry = chunk.Length > 512 ? chunk[^512..] : chunk;
        }
        return false;
    }
}

internal static class ArchiveSearch
{
    public static bool IsSearchable(string path) => ArchiveSource.IsArchiveFile(path);

    /// <summary>Durchsucht die Einträge eines Archivs nach Namens- und Text-Treffern.</summary>
    public static IEnumerable<FileEntry> Find(string archive, Func<string, bool> nameOk, SearchOptions o, CancellationToken ct)
    {
        var results = new List<FileEntry>();
        try
        {
            // Any failure other than cancellation ends the scan. Entries collected before it are
            // still returned.
            using var arc = SharpCompress.Archives.ArchiveFactory.OpenArchive(archive, new SharpCompress.Readers.ReaderOptions());
            foreach (var entry in arc.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (entry.IsDirectory || entry.Key is null) continue;
                // Archive keys use '/' separators and are converted to the platform separator.
                var inner = entry.Key.Replace('/', Path.DirectorySeparatorChar);
                var name = Path.GetFileName(inner);
                if (!nameOk(name)) continue;
                if (o.MinSize is { } min && entry.Size < min) continue;
                if (o.MaxSize is { } max && entry.Size > max) continue;
                if (!string.IsNullOrEmpty(o.ContainsText))
                {
                    using var s = entry.OpenEntryStream();
                    // Unlike FileContains, only one encoding is tried here, and BOM detection is
                    // always on.
                    using var sr = new StreamReader(s, o.TextEncoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    var m = TextMatcher.Create(o);
                    if (m.StreamContains(sr, ct) == o.TextNegate) continue;
                }
                // The virtual path continues below the archive's own path. A missing modification
                // time becomes DateTime.MinValue.
                var full = archive + Path.DirectorySeparatorChar + inner;
                results.Add(new FileEntry(name, full, false, entry.Size, entry.LastModifiedTime ?? DateTime.MinValue, FileAttributes.Archive)
                {
                    RelativeDirectory = Path.GetDirectoryName(full)
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* beschädigtes Archiv überspringen */ }
        return results;
    }
}
