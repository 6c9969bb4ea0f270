/*
 * Compares two local folder trees entry by entry and can then apply the resulting actions.
 * CompareAsync walks both sides in step by relative path. It classifies each file by presence,
 * size, date or content, records directories that exist on one side only, and takes the suggested
 * action from DefaultAction. ExecuteAsync then performs every item whose action is not None,
 * copying before deleting. It marks each finished item as Equal with no action, so the same list
 * can be shown again.
 */
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;

namespace NeoFiles.Core.Sync;

/// <summary>Vergleich zweier lokaler Ordner. Klassifikation je Datei (Gleich / nur links / nur rechts / neuer / Größenunterschied)
/// und vorgeschlagene Aktion; im asymmetrischen Modus wird die rechte Seite der linken angeglichen
/// (rechts neuer ⟶ nach rechts kopieren, nur rechts ⟶ rechts löschen).</summary>
public static class DirectoryCompare
{
    public static Task<List<SyncItem>> CompareAsync(string left, string right, SyncOptions o, IProgress<string>? status, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var mask = new Wildcard(o.Mask);
            var result = new List<SyncItem>();
            void Walk(string rel)
            {
                ct.ThrowIfCancellationRequested();
                status?.Report(rel.Length == 0 ? "Vergleiche …" : rel);
                var leftItems = SafeList(Path.Combine(left, rel));
                var rightItems = SafeList(Path.Combine(right, rel));
                // Names from both sides are merged case-insensitively, so "Readme.txt" on the left
                // and "README.TXT" on the right form one entry; the sorted set also fixes the
                // output order.
                foreach (var name in new SortedSet<string>(leftItems.Keys.Concat(rightItems.Keys), StringComparer.OrdinalIgnoreCase))
                {
                    leftItems.TryGetValue(name, out var l);
                    rightItems.TryGetValue(name, out var r);
                    // At least one side has the name, so r is not null when l is; when one side
                    // has a file and the other a directory of that name, the entry is handled as a
                    // file.
                    bool dir = l?.IsDirectory ?? r!.IsDirectory;
                    if (l != null && r != null && l.IsDirectory != r.IsDirectory) dir = false;
                    var sub = rel.Length == 0 ? name : Path.Combine(rel, name);
                    if (dir)
                    {
                        if (!mask.IsDirectoryAllowed(name)) continue;
                        // Only one-sided directories become items; a directory present on both
                        // sides yields just its contents.
                        if (l == null || r == null)
                            result.Add(new SyncItem
                            {
                                RelativePath = sub, IsDirectory = true,
                                State = l == null ? SyncState.RightOnly : SyncState.LeftOnly,
                                LeftDate = l?.Modified, RightDate = r?.Modified
                            });
                        // Recursing into a one-sided directory works because SafeList returns an
                        // empty dictionary for the missing side, which makes every child LeftOnly
                        // or RightOnly.
                        if (o.Recursive) Walk(sub);
                        continue;
                    }
                    if (!mask.IsMatch(name, false)) continue;
                    var item = new SyncItem
                    {
                        RelativePath = sub, LeftSize = l?.Size, RightSize = r?.Size,
                        LeftDate = l?.Modified, RightDate = r?.Modified
                    };
                    if (l == null) item.State = SyncState.RightOnly;
                    else if (r == null) item.State = SyncState.LeftOnly;
                    else item.State = CompareFiles(l, r, Path.Combine(left, sub), Path.Combine(right, sub), o, ct);
                    item.Action = DefaultAction(item.State, o.Asymmetric);
                    result.Add(item);
                }
            }
            Walk("");
            // Directory items are created without an action, so their suggested action is filled
            // in here after the walk.
            foreach (var d in result.Where(x => x.IsDirectory)) d.Action = DefaultAction(d.State, o.Asymmetric);
            return result;
        }, ct);

    /// <summary>
    /// Returns an empty case-insensitive map for a missing or unreadable folder, so one bad folder
    /// does not abort the comparison.
    /// </summary>
    private static Dictionary<string, FileEntry> SafeList(string dir)
    {
        try
        {
            return Directory.Exists(dir)
                ? LocalLister.List(dir, true, true).ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static SyncState CompareFiles(FileEntry l, FileEntry r, string lp, string rp, SyncOptions o, CancellationToken ct)
    {
        if (o.CompareContent)
        {
            // Different sizes settle the case without opening either file.
            if (l.Size != r.Size) return SyncState.DifferentSize;
            using var a = File.OpenRead(lp); using var b = File.OpenRead(rp);
            return TransferEngine.StreamsEqualAsync(a, b, ct).GetAwaiter().GetResult()
                ? SyncState.Equal : SyncState.DifferentContent;
        }
        // A positive diff means the left copy is newer.
        var diff = l.Modified - r.Modified;
        // Zeitumstellung: Abweichungen um ganze Stunden (bis 2) ⟶ ignoriert
        if (o.IgnoreHourShift)
        {
            var hours = Math.Round(diff.TotalHours);
            // With a 2 s tolerance, a diff of 1 h 0 min 1 s rounds to 1 hour and leaves 1 s, so it
            // counts as equal; a 3 h shift or a diff of 1 h 5 s is kept.
            if (Math.Abs(hours) <= 2 && Math.Abs((diff - TimeSpan.FromHours(hours)).TotalSeconds) <= o.Tolerance.TotalSeconds)
                diff = TimeSpan.Zero;
        }
        // With IgnoreDate set, or with dates within tolerance, only the size decides between Equal
        // and DifferentSize.
        if (o.IgnoreDate || Math.Abs(diff.TotalSeconds) <= o.Tolerance.TotalSeconds)
            return l.Size == r.Size ? SyncState.Equal : SyncState.DifferentSize;
        return diff > TimeSpan.Zero ? SyncState.LeftNewer : SyncState.RightNewer;
    }

    /// <summary>Welche Aktion ist nach TC-Muster gemäß Klasse die vorgeschlagene</summary>
    public static SyncAction DefaultAction(SyncState s, bool asymmetric) => s switch
    {
        SyncState.LeftOnly or SyncState.LeftNewer => SyncAction.CopyToRight,
        SyncState.RightOnly => asymmetric ? SyncAction.DeleteRight : SyncAction.CopyToLeft,
        SyncState.RightNewer => asymmetric ? SyncAction.CopyToRight : SyncAction.CopyToLeft,
        SyncState.DifferentSize or SyncState.DifferentContent => SyncAction.None, // ungeklärt ⟶ wählen
        _ => SyncAction.None
    };

    public static Task<OperationResult> ExecuteAsync(string left, string right, IReadOnlyList<SyncItem> items,
        OperationControl ctl, IProgress<OperationProgress>? progress)
        => Task.Run(() =>
        {
            var res = new OperationResult();
            var actionable = items.Where(i => i.Action != SyncAction.None).ToList();
            // For copies the total counts the source side's size, while deletes and size-less
            // directory items add nothing; for example, copying 4 MB right and 1 MB left totals 5
            // MB.
            long total = actionable.Sum(i => i.Action switch
            {
                SyncAction.CopyToRight => i.LeftSize ?? 0L, SyncAction.CopyToLeft => i.RightSize ?? 0L, _ => 0L
            });
            var tracker = new ProgressTracker("Synchronisieren", total, actionable.Count, progress, ctl);
            try
            {
                // Löschen zuletzt: erst kopieren, dann aufräumen; kürzere Pfade (übergeordnete Ordner) zuerst
                var ordered = actionable.OrderBy(i => i.Action is SyncAction.DeleteLeft or SyncAction.DeleteRight ? 1 : 0)
                                        .ThenBy(i => i.RelativePath.Length).ToList();
                foreach (var item in ordered)
                {
                    // Pausing is checked before each item; an OperationCanceledException raised in
                    // the loop skips all remaining items and sets Cancelled.
                    ctl.WaitIfPaused();
                    tracker.Current = item.RelativePath;
                    var lp = Path.Combine(left, item.RelativePath);
                    var rp = Path.Combine(right, item.RelativePath);
                    try
                    {
                        switch (item.Action)
                        {
                            case SyncAction.CopyToRight: CopyItem(lp, rp, item.IsDirectory, ctl, tracker); break;
                            case SyncAction.CopyToLeft: CopyItem(rp, lp, item.IsDirectory, ctl, tracker); break;
                            case SyncAction.DeleteLeft: DeleteItem(lp, item.IsDirectory); break;
                            case SyncAction.DeleteRight: DeleteItem(rp, item.IsDirectory); break;
                        }
                        if (item.IsDirectory) res.Folders++; else res.Files++;
                        item.State = SyncState.Equal;
                        item.Action = SyncAction.None;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // An I/O or access error only records a message for that item; the loop
                        // continues and the item keeps its state and action.
                        res.Errors.Add(item.RelativePath + ": " + ex.Message);
                    }
                    // The file counter advances for failed items too, so progress still reaches
                    // the item count.
                    tracker.FilesDone++;
                    tracker.Report();
                }
            }
            catch (OperationCanceledException) { res.Cancelled = true; }
            tracker.Report(force: true);
            return res;
        });

    private static void CopyItem(string from, string to, bool dir, OperationControl ctl, ProgressTracker tracker)
    {
        if (dir) { Directory.CreateDirectory(to); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // A read-only target is reset to Normal first, because File.Copy refuses to overwrite a
        // read-only file.
        if (File.Exists(to) && (File.GetAttributes(to) & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(to, FileAttributes.Normal);
        if (NativeCopy.Available)
            NativeCopy.Copy(from, to, new FileInfo(from).Length, ctl, tracker.AddBytes);
        else
        {
            File.Copy(from, to, true);
            // On this path progress is added in one step after the copy, sized from the written
            // file.
            tracker.AddBytes(new FileInfo(to).Length);
        }
    }

    private static void DeleteItem(string path, bool dir)
    {
        // The Exists check turns a directory already removed together with its parent into a no-op
        // instead of an error.
        if (dir) { if (Directory.Exists(path)) Directory.Delete(path, true); }
        else LocalSource.DeletePath(path, false);
    }
}
