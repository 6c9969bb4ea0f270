/*
 * Runs copy, move and delete operations over any pair of IFileSource and ITransferTarget.
 * CopyAsync first expands the selected entries into a flat list of TransferItems and sums their
 * sizes for the progress totals. It then opens the target once and walks that list in order:
 * folders are created, and files are checked against what already exists and written while their
 * bytes flow into a ProgressTracker. Each failing step goes through one Run, so an error choice
 * such as SkipAll holds for the whole call. A cancellation from the token, the pause check or a
 * Cancel answer ends in a result marked Cancelled instead of an exception.
 */
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.Ops;

/// <summary>
/// Kopier-Engine zwischen beliebigen Quellen: spricht nur IFileSource / ITransferTarget, damit
/// lokal, Ergebnisliste, FTP, SFTP und Archiv gleich behandelt werden.
/// </summary>
public static class TransferEngine
{
    /// <summary>
    /// Copies (or moves) entries of source into targetDir of target. conflict is asked when a
    /// file exists at the target, error when an item fails; without callbacks existing files are
    /// skipped and failing items are skipped.
    /// </summary>
    public static async Task<OperationResult> CopyAsync(IFileSource source, IReadOnlyList<FileEntry> entries,
        IFileSource target, string targetDir, bool move, Wildcard? filter,
        Func<TransferItem, TargetInfo, ConflictAction>? conflict, Func<TransferItem, Exception, ErrorAction>? error,
        OperationControl ctl, IProgress<OperationProgress>? progress)
    {
        var result = new OperationResult();
        var ct = ctl.Token;
        // One Run per call, so a SkipAll answer stays in force until this operation ends.
        var run = new Run(result, error, ctl);
        // Both totals start at 0 and are set once expansion is done; until then Fraction stays 0.
        var tracker = new ProgressTracker(move ? "Verschieben" : "Kopieren", 0, 0, progress, ctl)
            { Current = "Dateien werden ermittelt …" };
        // Forced so the status shows before the possibly long expansion begins.
        tracker.Report(true);
        // Holds the answer to an ...All conflict choice; once it is set, the conflict callback is
        // not asked again.
        ConflictAction? remembered = null;
        try
        {
            // Parent entries are dropped before expansion; the filter is applied inside the
            // expanded folders.
            var items = await source.ExpandAsync(entries.Where(e => !e.IsParent).ToList(), filter, ct).ConfigureAwait(false);
            // Only files count toward the totals: a folder holding files of 10 and 30 bytes gives
            // TotalBytes 40 and TotalFiles 2.
            tracker.TotalBytes = items.Where(i => !i.IsDirectory).Sum(i => i.Size);
            tracker.TotalFiles = items.Count(i => !i.IsDirectory);
            // Opened once for the whole run and disposed when the try block is left, also on
            // cancellation.
            await using var dst = await target.OpenTargetAsync(targetDir, ct).ConfigureAwait(false);
            foreach (var item in items)
            {
                // Once cancelled, this throws and jumps to the catch at the end, leaving the
                // remaining items untouched.
                ctl.WaitIfPaused();
                tracker.Current = item.RelativePath;
                if (item.IsDirectory)
                {
                    // An existing folder is merged into, so it is created without asking.
                    if (await run.Attempt(item, () => dst.CreateDirectoryAsync(item.RelativePath, ct)).ConfigureAwait(false))
                        result.Folders++;
                    continue;
                }

                var rel = item.RelativePath;
                // Compares the target's full path with the source path, ignoring slash direction
                // and a trailing slash, without case on Windows.
                if (SamePath(dst.GetFullPath(rel), item.SourcePath))
                {
                    // Writing a file onto itself would truncate it.
                    result.Errors.Add(item.RelativePath + ": Quelle und Ziel sind dieselbe Datei.");
                    // Counted as done so that FilesDone can still reach FilesTotal.
                    tracker.FilesDone++;
                    continue;
                }
                var existing = await dst.GetInfoAsync(rel, ct).ConfigureAwait(false);
                if (existing is { Exists: true })
                {
                    // A remembered choice wins over the callback; with no callback, an existing
                    // file is skipped.
                    var action = remembered ?? conflict?.Invoke(item, existing) ?? ConflictAction.Skip;
                    if (action is ConflictAction.OverwriteAll or ConflictAction.SkipAll or ConflictAction.RenameAll
                        or ConflictAction.OverwriteOlderAll) remembered = action;
                    // A Cancel answer ends the whole run through the catch at the end.
                    if (action == ConflictAction.Cancel) throw new OperationCanceledException();
                    if (action == ConflictAction.OverwriteOlderAll)
                        action = existing.Modified < item.Modified ? ConflictAction.Overwrite : ConflictAction.Skip;
                    if (action is ConflictAction.Skip or ConflictAction.SkipAll)
                    {
                        tracker.FilesDone++;
                        continue;
                    }
                    // Rename keeps the existing file and writes under the first free "(n)" name;
                    // Overwrite falls through with rel unchanged.
                    if (action is ConflictAction.Rename or ConflictAction.RenameAll)
                        rel = await FreeNameAsync(dst, rel, ct).ConfigureAwait(false);
                }

                // The byte total reported for this file; it lives outside the lambda so that a
                // successful write can add it to the result.
                long written = 0;
                var ok = await run.Attempt(item, async () =>
                {
                    // Reset because Run may call this lambda again on Retry, after the earlier
                    // attempt's bytes were already taken back.
                    written = 0;
                    try
                    {
                        await using var src = await source.OpenReadAsync(item, ct).ConfigureAwait(false);
                        // The targets report a running total; the tracker takes increments.
                        await dst.WriteFileAsync(rel, src, item, total =>
                        {
                            ctl.WaitIfPaused();
                            // Turns the running total into an increment: totals of 100 and then
                            // 250 add 100 and then 150.
                            tracker.AddBytes(total - written);
                            written = total;
                        }, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // No half-written file stays at the target. A write that failed before
                        // its first byte leaves what is there alone (it may be a folder).
                        if (ex is OperationCanceledException || written > 0)
                            try { await dst.DeleteAsync(rel, CancellationToken.None).ConfigureAwait(false); } catch { }
                        // Takes back what this attempt reported, so a retried or skipped file is
                        // not counted twice in BytesDone.
                        tracker.AddBytes(-written);
                        throw;
                    }
                }).ConfigureAwait(false);
                // Counted both for a written file and for one skipped after an error.
                tracker.FilesDone++;
                if (!ok) continue;
                result.Files++;
                result.Bytes += written;
                // The source file is deleted only after its copy succeeded; a failed delete leaves
                // the file in both places and adds an error entry.
                if (move) await run.Attempt(item, () => source.DeleteAsync(item, ct)).ConfigureAwait(false);
            }

            if (move)
            {
                // Source folders go after their contents, deepest first; a folder that still holds
                // a skipped, failed or filtered item stays.
                foreach (var dir in items.Where(i => i.IsDirectory).OrderByDescending(i => Depth(i.RelativePath)))
                {
                    ctl.WaitIfPaused();
                    // Listed with hidden and system items shown, so a folder that holds only
                    // hidden files is not empty and stays.
                    if ((await source.ListAsync(dir.SourcePath, true, true, ct).ConfigureAwait(false)).Count == 0)
                        await run.Attempt(dir, () => source.DeleteAsync(dir, ct)).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        // Forced final report, reached after completion as well as after cancellation.
        tracker.Report(true);
        return result;
    }

    /// <summary>Deletes the entries with their contents: files first, then folders deepest first.</summary>
    public static async Task<OperationResult> DeleteAsync(IFileSource source, IReadOnlyList<FileEntry> entries,
        Func<TransferItem, Exception, ErrorAction>? error, OperationControl ctl, IProgress<OperationProgress>? progress)
    {
        var result = new OperationResult();
        var ct = ctl.Token;
        var run = new Run(result, error, ctl);
        var tracker = new ProgressTracker("Löschen", 0, 0, progress, ctl) { Current = "Dateien werden ermittelt …" };
        tracker.Report(true);
        try
        {
            // No filter is given, so everything below the selected folders is deleted.
            var items = await source.ExpandAsync(entries.Where(e => !e.IsParent).ToList(), null, ct).ConfigureAwait(false);
            // Folders count here as well because each item adds to FilesDone; TotalBytes stays 0,
            // so Fraction goes by items.
            tracker.TotalFiles = items.Count;
            // Files come first, then folders by descending separator count, so "a\b" (depth 1) is
            // removed before "a" (depth 0).
            var ordered = items.Where(i => !i.IsDirectory)
                .Concat(items.Where(i => i.IsDirectory).OrderByDescending(i => Depth(i.RelativePath)));
            foreach (var item in ordered)
            {
                ctl.WaitIfPaused();
                tracker.Current = item.RelativePath;
                if (await run.Attempt(item, () => source.DeleteAsync(item, ct)).ConfigureAwait(false))
                {
                    if (item.IsDirectory) result.Folders++; else result.Files++;
                }
                tracker.FilesDone++;
                // Throttled report, since deletions add no bytes.
                tracker.Report();
            }
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        tracker.Report(true);
        return result;
    }

    /// <summary>True when both streams have the same length and the same bytes.</summary>
    public static async Task<bool> StreamsEqualAsync(Stream a, Stream b, CancellationToken ct)
    {
        // Lengths are compared only when both streams can seek; otherwise the loop finds the
        // difference.
        if (a.CanSeek && b.CanSeek && a.Length != b.Length) return false;
        var bufA = new byte[81920];
        var bufB = new byte[81920];
        while (true)
        {
            // With throwOnEndOfStream false, each read fills the whole buffer unless the stream
            // ends, so equal content gives equal counts even when the streams deliver different
            // chunk sizes.
            int n = await a.ReadAtLeastAsync(bufA, bufA.Length, false, ct).ConfigureAwait(false);
            int m = await b.ReadAtLeastAsync(bufB, bufB.Length, false, ct).ConfigureAwait(false);
            if (n != m) return false;
            // Both streams ended on the same read.
            if (n == 0) return true;
            if (!bufA.AsSpan(0, n).SequenceEqual(bufB.AsSpan(0, m))) return false;
        }
    }

    /// <summary>"Name (2).ext", "Name (3).ext" … – the first name the target does not hold.</summary>
    private static async Task<string> FreeNameAsync(ITransferTarget dst, string rel, CancellationToken ct)
    {
        // Index just past the last slash or backslash, or 0 when rel has no folder part.
        int cut = rel.LastIndexOfAny(['\\', '/']) + 1;
        string dir = rel[..cut], name = rel[cut..];
        int dot = name.LastIndexOf('.');
        // A leading dot stays in the stem: ".bashrc" becomes ".bashrc (2)", while "dir/a.txt"
        // becomes "dir/a (2).txt".
        string stem = dot > 0 ? name[..dot] : name, ext = dot > 0 ? name[dot..] : "";
        // No upper bound: n counts up until the target reports the candidate as missing.
        for (int n = 2; ; n++)
        {
            var candidate = $"{dir}{stem} ({n}){ext}";
            if (await dst.GetInfoAsync(candidate, ct).ConfigureAwait(false) is not { Exists: true }) return candidate;
        }
    }

    /// <summary>
    /// The number of separators: "a/b/c" has depth 2.
    /// </summary>
    private static int Depth(string rel) => rel.Count(c => c is '\\' or '/');

    private static bool SamePath(string a, string b)
    {
        // Both "C:\x\" and "C:/x" become "C:/x".
        static string Norm(string p) => p.Replace('\\', '/').TrimEnd('/');
        return string.Equals(Norm(a), Norm(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>The error rule of one run: Retry, Skip, SkipAll (remembered), Cancel.</summary>
    private sealed class Run(OperationResult result, Func<TransferItem, Exception, ErrorAction>? error, OperationControl ctl)
    {
        /// <summary>
        /// Set by a SkipAll answer; from then on, later errors are skipped without asking.
        /// </summary>
        private bool _skipAll;

        public async Task<bool> Attempt(TransferItem item, Func<Task> op)
        {
            while (true)
            {
                try
                {
                    await op().ConfigureAwait(false);
                    return true;
                }
                catch (Exception ex)
                {
                    // Cancellation is never offered to the error callback; it ends the run
                    // instead.
                    if (ex is OperationCanceledException || ctl.Token.IsCancellationRequested)
                        throw new OperationCanceledException(ctl.Token);
                    // Without a callback, every error is skipped.
                    var action = _skipAll ? ErrorAction.Skip : error?.Invoke(item, ex) ?? ErrorAction.Skip;
                    // Retry runs op again from the start, as often as it is chosen.
                    if (action == ErrorAction.Retry) continue;
                    if (action == ErrorAction.Cancel) throw new OperationCanceledException();
                    if (action == ErrorAction.SkipAll) _skipAll = true;
                    // Skip and SkipAll record the message and return false, so the caller moves on
                    // to the next item.
                    result.Errors.Add(item.RelativePath + ": " + ex.Message);
                    return false;
                }
            }
        }
    }
}
