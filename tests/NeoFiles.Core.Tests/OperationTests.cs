/*
 * Tests OperationControl and the code that honours it. A pack run with an already cancelled
 * control reports Cancelled and leaves no file. A paused control blocks WaitIfPaused until Resume,
 * and Cancel during a pause throws OperationCanceledException. DirectoryCompare with
 * CompareContent tells same-size, same-time files apart by their bytes.
 */
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Sync;

namespace NeoFiles.Core.Tests;

public class OperationTests
{
    [Fact]
    public async Task CancelledPackLeavesNoArchiveAndReportsCancelled()
    {
        using var t = new TempDir();
        t.File("src/a.txt", new string('a', 100_000));
        var entries = await LocalSource.Instance.ListAsync(t.Path + "/src", true, true, default);
        var archive = System.IO.Path.Combine(t.Path, "out.zip");
        using var ctl = new OperationControl();
        // Cancelling before PackAsync starts tests the earliest exit.
        ctl.Cancel();

        var result = await ArchiveWriter.PackAsync(LocalSource.Instance, entries, archive, new PackOptions(), ctl, null);

        Assert.True(result.Cancelled);
        Assert.False(File.Exists(archive));
        // The temporary root holds no files at all, so no partial archive or temporary file is
        // left behind.
        Assert.Empty(Directory.GetFiles(t.Path));
    }

    [Fact]
    public async Task PausedOperationWaitsUntilResumedOrCancelled()
    {
        using var ctl = new OperationControl();
        ctl.Pause();
        var waiting = Task.Run(ctl.WaitIfPaused);
        // The delay gives the waiter time to block before the check.
        await Task.Delay(100);
        Assert.False(waiting.IsCompleted);
        ctl.Resume();
        await waiting;

        ctl.Pause();
        waiting = Task.Run(ctl.WaitIfPaused);
        ctl.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public async Task ContentCompareFindsEqualSizeFileWithOtherBytes()
    {
        using var t = new TempDir();
        // Both sides share size and timestamp, so only the content comparison can tell diff.txt
        // apart.
        var time = new DateTime(2024, 5, 1, 12, 0, 0);
        t.File("l/same.txt", "abcdef", time);
        t.File("r/same.txt", "abcdef", time);
        t.File("l/diff.txt", "abcdef", time);
        t.File("r/diff.txt", "abcdeX", time);

        var items = await DirectoryCompare.CompareAsync(t.Path + "/l", t.Path + "/r",
            new SyncOptions { CompareContent = true }, null, default);

        Assert.Equal(SyncState.DifferentContent, items.Single(i => i.RelativePath == "diff.txt").State);
        Assert.Equal(SyncState.Equal, items.Single(i => i.RelativePath == "same.txt").State);
    }
}
