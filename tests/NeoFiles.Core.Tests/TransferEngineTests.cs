/*
 * Runs TransferEngine copy, move and delete against real temporary folders, with the same local
 * source on both ends. The helpers pick listed entries by name, call CopyAsync with defaults, and
 * flatten a folder into sorted relative paths so a test can compare whole trees at once. Each test
 * builds files in a TempDir, runs one operation, then checks the tree, the file contents and the
 * counts or flags on the OperationResult.
 */
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;

namespace NeoFiles.Core.Tests;

public class TransferEngineTests
{
    private static readonly LocalSource Local = LocalSource.Instance;

    /// <summary>
    /// Keeps only the listed entries whose names were asked for. Their order follows the listing,
    /// not the names given, so a test that needs a fixed order sorts them itself.
    /// </summary>
    private static async Task<List<FileEntry>> Entries(string dir, params string[] names) =>
        (await Local.ListAsync(dir, true, true, default)).Where(e => names.Contains(e.Name)).ToList();

    /// <summary>
    /// Uses Local as both source and target and passes no progress. A fresh OperationControl is
    /// made when none is given, so each run starts uncancelled.
    /// </summary>
    private static Task<OperationResult> Copy(IReadOnlyList<FileEntry> entries, string target, bool move = false,
        Wildcard? filter = null, Func<TransferItem, TargetInfo, ConflictAction>? conflict = null,
        Func<TransferItem, Exception, ErrorAction>? error = null, OperationControl? ctl = null) =>
        TransferEngine.CopyAsync(Local, entries, Local, target, move, filter, conflict, error, ctl ?? new OperationControl(), null);

    /// <summary>
    /// Backslashes become forward slashes so the expected paths read the same on every platform.
    /// </summary>
    private static string Rel(string root, string p) => Path.GetRelativePath(root, p).Replace('\\', '/');

    /// <summary>
    /// Sorting removes any dependence on enumeration order, so whole trees can be compared as
    /// arrays.
    /// </summary>
    private static string[] Tree(string root) =>
        Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => Rel(root, p)).Order().ToArray();

    [Fact]
    public async Task CopiesTreeThroughFilterWithContentsAndTimes()
    {
        using var t = new TempDir();
        var time = new DateTime(2023, 3, 4, 5, 6, 8);
        t.File("src/docs/a.txt", "alpha", time);
        t.File("src/docs/sub/b.txt", "beta");
        t.File("src/docs/skip.tmp", "tmp");
        t.File("src/docs/bin/c.txt", "in excluded folder");
        var target = t.Dir("dst");

        // The result shows what the filter does: the .txt files are taken, skip.tmp is left out,
        // and the bin folder is left out together with the .txt file inside it.
        var r = await Copy(await Entries(t.Path + "/src", "docs"), target, filter: new Wildcard("*.txt|bin\\"));

        Assert.Equal(["docs", "docs/a.txt", "docs/sub", "docs/sub/b.txt"], Tree(target));
        Assert.Equal("alpha", File.ReadAllText(target + "/docs/a.txt"));
        Assert.Equal(time, File.GetLastWriteTime(target + "/docs/a.txt"));
        // The bytes are "alpha" (5) plus "beta" (4), which is 9. The two folders are docs and
        // docs/sub.
        Assert.Equal((2, 2, 9L), (r.Files, r.Folders, r.Bytes));
        Assert.False(r.Cancelled);
    }

    [Fact]
    public async Task MoveRemovesSourceButSkippedFileKeepsItsFolders()
    {
        using var t = new TempDir();
        t.File("src/tree/a.txt", "a");
        t.File("src/tree/deep/b.txt", "b");
        t.File("src/tree/keep/c.txt", "c-new");
        t.File("dst/tree/keep/c.txt", "c-old");

        // Only keep/c.txt conflicts, and it is skipped. So a.txt and deep/b.txt move and deep is
        // removed, while the skipped file stays in the source along with the folders that hold it.
        var r = await Copy(await Entries(t.Path + "/src", "tree"), t.Path + "/dst", move: true,
            conflict: (_, _) => ConflictAction.Skip);

        Assert.Equal(["tree", "tree/keep", "tree/keep/c.txt"], Tree(t.Path + "/src"));
        Assert.Equal(["tree", "tree/a.txt", "tree/deep", "tree/deep/b.txt", "tree/keep", "tree/keep/c.txt"], Tree(t.Path + "/dst"));
        Assert.Equal("c-old", File.ReadAllText(t.Path + "/dst/tree/keep/c.txt"));
        Assert.Equal(2, r.Files);
    }

    [Fact]
    public async Task ConflictAnswersOverwriteSkipRenameAndTheirAllVariants()
    {
        using var t = new TempDir();
        var older = new DateTime(2020, 1, 1);
        var newer = new DateTime(2022, 1, 1);
        foreach (var n in new[] { "a.txt", "b.txt", "c.txt" })
        {
            t.File("src/" + n, "new " + n, newer);
            t.File("dst/" + n, "old " + n, older);
        }
        t.File("dst/a (2).txt", "taken");
        var entries = await Entries(t.Path + "/src", "a.txt", "b.txt", "c.txt");
        entries.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
        string Read(string n) => File.ReadAllText(t.Path + "/dst/" + n);

        // Single answers: asked for every file.
        var answers = new Queue<ConflictAction>([ConflictAction.Overwrite, ConflictAction.Skip, ConflictAction.Rename]);
        var asked = 0;
        await Copy(entries, t.Path + "/dst", conflict: (_, info) => { asked++; Assert.True(info.Exists); return answers.Dequeue(); });
        Assert.Equal(3, asked);
        Assert.Equal(("new a.txt", "old b.txt", "new c.txt", "old c.txt"), (Read("a.txt"), Read("b.txt"), Read("c (2).txt"), Read("c.txt")));

        // RenameAll: asked once, numbering continues past taken names.
        asked = 0;
        // "a (2).txt" already exists and the last run made "c (2).txt", so a and c go to "(3)"
        // while b takes "(2)". One answer covers the whole run.
        await Copy(entries, t.Path + "/dst", conflict: (_, _) => { asked++; return ConflictAction.RenameAll; });
        Assert.Equal(1, asked);
        Assert.Equal(("new a.txt", "new b.txt", "new c.txt"), (Read("a (3).txt"), Read("b (2).txt"), Read("c (3).txt")));

        // SkipAll leaves everything; OverwriteAll replaces everything; both asked once.
        asked = 0;
        t.File("dst/b.txt", "old b.txt", older);
        await Copy(entries, t.Path + "/dst", conflict: (_, _) => { asked++; return ConflictAction.SkipAll; });
        Assert.Equal("old b.txt", Read("b.txt"));
        await Copy(entries, t.Path + "/dst", conflict: (_, _) => { asked++; return ConflictAction.OverwriteAll; });
        // This is one question per run, since each All answer covers the rest of its run.
        Assert.Equal(2, asked);
        Assert.Equal("new b.txt", Read("b.txt"));

        // OverwriteOlderAll: only where the existing file is older than the source.
        t.File("dst/a.txt", "older", older);
        t.File("dst/b.txt", "newest", new DateTime(2025, 1, 1));
        // The existing a.txt (2020) is older than the source (2022), so it is replaced. The
        // existing b.txt (2025) is newer, so it is kept.
        await Copy(entries, t.Path + "/dst", conflict: (_, _) => ConflictAction.OverwriteOlderAll);
        Assert.Equal(("new a.txt", "newest"), (Read("a.txt"), Read("b.txt")));

        // Cancel ends the run.
        var r = await Copy(entries, t.Path + "/dst", conflict: (_, _) => ConflictAction.Cancel);
        Assert.True(r.Cancelled);
    }

    [Fact]
    public async Task ErrorAnsweredRetryThenSkipIsListed()
    {
        using var t = new TempDir();
        t.File("src/a.txt", "a");
        t.File("src/b.txt", "b");
        // A folder where the file should go makes the write fail every time.
        t.Dir("dst/a.txt/x");
        var answers = new Queue<ErrorAction>([ErrorAction.Retry, ErrorAction.Skip]);
        var asked = new List<string>();

        var r = await Copy(await Entries(t.Path + "/src", "a.txt", "b.txt"), t.Path + "/dst",
            conflict: (_, _) => ConflictAction.Overwrite,
            error: (item, _) => { asked.Add(item.RelativePath); return answers.Dequeue(); });

        // Retry tries a.txt again and fails again, so the handler is asked twice. Skip then
        // records a single error for it, and b.txt is still copied.
        Assert.Equal(["a.txt", "a.txt"], asked);
        Assert.Single(r.Errors, e => e.StartsWith("a.txt"));
        Assert.Equal(1, r.Files);
        Assert.Equal("b", File.ReadAllText(t.Path + "/dst/b.txt"));
    }

    [Fact]
    public async Task CancelledCopyLeavesNoHalfWrittenFile()
    {
        using var t = new TempDir();
        // At 4 MiB the write takes more than one chunk, so cancelling after the first reported
        // chunk happens partway through the file.
        t.File("src/big.bin", new string('x', 4 * 1024 * 1024));
        using var ctl = new OperationControl();
        // The start report waits out the tracker's throttle, so the first written chunk is
        // reported, and cancels mid-file.
        var progress = new SyncProgress(p => { if (p.BytesDone == 0) Thread.Sleep(150); else ctl.Cancel(); });

        var r = await TransferEngine.CopyAsync(Local, await Entries(t.Path + "/src", "big.bin"), Local, t.Dir("dst"),
            false, null, null, null, ctl, progress);

        Assert.True(r.Cancelled);
        // Nothing is left in dst, not even a partial big.bin.
        Assert.Empty(Directory.GetFiles(t.Path + "/dst"));
    }

    [Fact]
    public async Task CopyOntoItselfIsRefusedAndKeepsTheFile()
    {
        using var t = new TempDir();
        t.File("a.txt", "content");

        // The target is the folder that already holds a.txt. The Overwrite answer still does not
        // copy it: one error, no files, and the content is unchanged.
        var r = await Copy(await Entries(t.Path, "a.txt"), t.Path, conflict: (_, _) => ConflictAction.Overwrite);

        Assert.Single(r.Errors);
        Assert.Equal(0, r.Files);
        Assert.Equal("content", File.ReadAllText(t.Path + "/a.txt"));
    }

    [Fact]
    public async Task DeleteRemovesWholeTree()
    {
        using var t = new TempDir();
        t.File("tree/a.txt");
        t.File("tree/sub/deeper/b.txt");
        t.File("other.txt");

        var r = await TransferEngine.DeleteAsync(Local, await Entries(t.Path, "tree", "other.txt"), null, new OperationControl(), null);

        Assert.Empty(Directory.EnumerateFileSystemEntries(t.Path));
        // The files are a.txt, b.txt and other.txt. The folders are tree, sub and deeper.
        Assert.Equal((3, 3), (r.Files, r.Folders));
    }

    /// <summary>Reports at once on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<OperationProgress> report) : IProgress<OperationProgress>
    {
        /// <summary>
        /// The callback runs during Report itself, so Cancel takes effect while the file is still
        /// being written.
        /// </summary>
        public void Report(OperationProgress value) => report(value);
    }
}
