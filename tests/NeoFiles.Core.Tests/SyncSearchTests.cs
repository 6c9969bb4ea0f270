/*
 * Tests folder comparison and synchronisation, file search and duplicate detection on small trees
 * in temporary folders. SyncTree builds a left and a right folder in which each file pair hits one
 * comparison case. CompareAsync classifies the pairs and proposes actions, and ExecuteAsync
 * applies them, after which a second compare must find everything equal. SearchTree and Names feed
 * Hits.Of with different SearchOptions and compare the sorted hit names.
 */
using NeoFiles.Core.Ops;
using NeoFiles.Core.Search;
using NeoFiles.Core.Sync;

namespace NeoFiles.Core.Tests;

public class SyncSearchTests
{
    /// <summary>
    /// A fixed base time, so every modification time in SyncTree is an exact offset from it.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 6, 1, 12, 0, 0);

    private static TempDir SyncTree()
    {
        var t = new TempDir();
        t.File("l/left-only.txt", "l", T0);
        t.File("r/right-only.txt", "r", T0);
        t.File("l/left-newer.txt", "new", T0.AddMinutes(5));
        t.File("r/left-newer.txt", "old", T0);
        t.File("l/right-newer.txt", "old", T0);
        t.File("r/right-newer.txt", "new", T0.AddMinutes(5));
        t.File("l/size.txt", "short", T0);
        // The size.txt pair differs in length, with times one second apart; it is reported as a
        // size difference with no action, so someone must choose a direction.
        t.File("r/size.txt", "longer", T0.AddSeconds(1));
        t.File("l/equal.txt", "same", T0);
        // The equal.txt times are one second apart and the pair still counts as Equal, so small
        // time differences are tolerated.
        t.File("r/equal.txt", "same", T0.AddSeconds(1));
        // shifted.txt is exactly one hour apart and matches only with IgnoreHourShift; far.txt is
        // three hours apart and stays LeftNewer either way.
        t.File("l/shifted.txt", "same", T0.AddHours(1));
        t.File("r/shifted.txt", "same", T0);
        t.File("l/far.txt", "same", T0.AddHours(3));
        t.File("r/far.txt", "same", T0);
        // A folder that exists only on the left, holding one file.
        t.File("l/folder/inner.txt", "in", T0);
        return t;
    }

    [Fact]
    public async Task CompareClassifiesFilesAndSuggestsActions()
    {
        using var t = SyncTree();
        var items = await DirectoryCompare.CompareAsync(t.Path + "/l", t.Path + "/r", new SyncOptions { IgnoreHourShift = true }, null);
        // Backslashes are turned into / so the dictionary keys match on Windows as well.
        var state = items.ToDictionary(i => i.RelativePath.Replace('\\', '/'), i => (i.State, i.Action));

        Assert.Equal((SyncState.LeftOnly, SyncAction.CopyToRight), state["left-only.txt"]);
        Assert.Equal((SyncState.RightOnly, SyncAction.CopyToLeft), state["right-only.txt"]);
        Assert.Equal((SyncState.LeftNewer, SyncAction.CopyToRight), state["left-newer.txt"]);
        Assert.Equal((SyncState.RightNewer, SyncAction.CopyToLeft), state["right-newer.txt"]);
        Assert.Equal((SyncState.DifferentSize, SyncAction.None), state["size.txt"]);
        Assert.Equal((SyncState.Equal, SyncAction.None), state["equal.txt"]);
        Assert.Equal((SyncState.Equal, SyncAction.None), state["shifted.txt"]);
        Assert.Equal((SyncState.LeftNewer, SyncAction.CopyToRight), state["far.txt"]);
        // The left-only folder and the file inside it are separate items, and both are copied to
        // the right.
        Assert.Equal((SyncState.LeftOnly, SyncAction.CopyToRight), state["folder"]);
        Assert.Equal((SyncState.LeftOnly, SyncAction.CopyToRight), state["folder/inner.txt"]);

        var noShift = await DirectoryCompare.CompareAsync(t.Path + "/l", t.Path + "/r", new SyncOptions(), null);
        Assert.Equal(SyncState.LeftNewer, noShift.Single(i => i.RelativePath == "shifted.txt").State);

        // In asymmetric mode the left side wins: a right-only file is deleted, and a newer right
        // file is overwritten from the left.
        var asym = await DirectoryCompare.CompareAsync(t.Path + "/l", t.Path + "/r", new SyncOptions { Asymmetric = true }, null);
        Assert.Equal(SyncAction.DeleteRight, asym.Single(i => i.RelativePath == "right-only.txt").Action);
        Assert.Equal(SyncAction.CopyToRight, asym.Single(i => i.RelativePath == "right-newer.txt").Action);
    }

    [Fact]
    public async Task ExecuteMakesBothSidesEqual()
    {
        using var t = SyncTree();
        var options = new SyncOptions { Asymmetric = true, IgnoreHourShift = true };
        var items = await DirectoryCompare.CompareAsync(t.Path + "/l", t.Path + "/r", options, null);
        // The compare gives size.txt no action, so the test picks one; without it the second
        // compare would still find a size difference.
        items.Single(i => i.RelativePath == "size.txt").Action = SyncAction.CopyToRight;

        var result = await DirectoryCompare.ExecuteAsync(t.Path + "/l", t.Path + "/r", items, new OperationControl(), null);

        Assert.Empty(result.Errors);
        Assert.False(File.Exists(t.Path + "/r/right-only.txt"));
        Assert.Equal("in", File.ReadAllText(t.Path + "/r/folder/inner.txt"));
        var again = await DirectoryCompare.CompareAsync(t.Path + "/l", t.Path + "/r", options, null);
        // Under the same options, every item, including the hour-shifted pair, must compare Equal
        // after execution.
        Assert.All(again, i => Assert.Equal(SyncState.Equal, i.State));
    }

    private static TempDir SearchTree()
    {
        var t = new TempDir();
        // Bericht2 contains Haus as a whole word, Bericht10 has it only inside Haushalt, and
        // tief.txt has lower-case haus two folders down.
        t.File("Bericht2.txt", "Das Haus steht hier.");
        t.File("Bericht10.txt", "Haushalt");
        // bild.png is 3000 bytes and dated 2020, so it is the only hit for the size and date
        // filters.
        t.File("bild.png", new string('x', 3000), new DateTime(2020, 5, 5));
        t.File("sub/deep/tief.txt", "ein haus");
        return t;
    }

    /// <summary>
    /// Hit names are sorted as strings, so Bericht10 comes before Bericht2 in the expected arrays.
    /// </summary>
    private static async Task<string[]> Names(SearchOptions o) => (await Hits.Of(o)).Select(e => e.Name).Order().ToArray();

    [Fact]
    public async Task SearchByNameRegexTextSizeDateDepthAndKind()
    {
        using var t = SearchTree();
        // The wildcard matches at any depth, including sub/deep/tief.txt.
        Assert.Equal(["Bericht10.txt", "Bericht2.txt", "tief.txt"], await Names(new SearchOptions { Roots = [t.Path], NamePattern = "*.txt" }));
        Assert.Equal(["Bericht10.txt", "Bericht2.txt"], await Names(new SearchOptions { Roots = [t.Path], NamePattern = @"^Bericht\d+\.txt$", NameIsRegex = true }));
        Assert.Equal(["Bericht10.txt", "Bericht2.txt", "tief.txt"], await Names(new SearchOptions { Roots = [t.Path], ContainsText = "haus" }));
        // Whole-word matching drops Haushalt, and matching case as well drops the lower-case haus.
        Assert.Equal(["Bericht2.txt", "tief.txt"], await Names(new SearchOptions { Roots = [t.Path], ContainsText = "haus", TextWholeWord = true }));
        Assert.Equal(["Bericht2.txt"], await Names(new SearchOptions { Roots = [t.Path], ContainsText = "Haus", TextWholeWord = true, TextMatchCase = true }));
        // TextNegate keeps the files without a whole-word match; the name pattern limits them to
        // .txt files.
        Assert.Equal(["Bericht10.txt"], await Names(new SearchOptions { Roots = [t.Path], NamePattern = "*.txt", ContainsText = "haus", TextWholeWord = true, TextNegate = true }));
        Assert.Equal(["bild.png"], await Names(new SearchOptions { Roots = [t.Path], MinSize = 1000 }));
        Assert.Equal(["Bericht10.txt", "Bericht2.txt", "tief.txt"], await Names(new SearchOptions { Roots = [t.Path], MaxSize = 100, IncludeDirectories = false }));
        Assert.Equal(["bild.png"], await Names(new SearchOptions { Roots = [t.Path], ModifiedBefore = new DateTime(2021, 1, 1), IncludeDirectories = false }));
        Assert.DoesNotContain("bild.png", await Names(new SearchOptions { Roots = [t.Path], ModifiedAfter = new DateTime(2021, 1, 1) }));
        // MaxDepth = 1 reaches the root's children and one level below: sub and deep appear, but
        // tief.txt inside deep does not.
        Assert.Equal(["Bericht10.txt", "Bericht2.txt", "bild.png", "deep", "sub"], await Names(new SearchOptions { Roots = [t.Path], MaxDepth = 1 }));
        // With IncludeFiles off, only the folders are left.
        Assert.Equal(["deep", "sub"], await Names(new SearchOptions { Roots = [t.Path], IncludeFiles = false }));
    }

    [Fact]
    public async Task DuplicatesGroupEqualContentOnly()
    {
        using var t = new TempDir();
        t.File("a/kopie.txt", "gleicher Inhalt");
        t.File("b/kopie.txt", "gleicher Inhalt");
        t.File("c/anders.txt", "gleicher Inhalt");
        // This file has the same length (15 characters) as the others but different content, so
        // equal size alone must not make a group.
        t.File("d/kopie.txt", "andere  Inhalte");

        var groups = await DuplicateFinder.FindAsync(new DuplicateOptions { Roots = [t.Path] }, null, default);
        var group = Assert.Single(groups);
        Assert.Equal(["anders.txt", "kopie.txt", "kopie.txt"], group.Select(e => e.Name).Order());
        Assert.DoesNotContain(group, e => e.FullPath.Contains("/d/") || e.FullPath.Contains("\\d\\"));

        // SameName also requires equal names, so anders.txt drops out of the group.
        var sameName = await DuplicateFinder.FindAsync(new DuplicateOptions { Roots = [t.Path], SameName = true }, null, default);
        Assert.Equal(["kopie.txt", "kopie.txt"], Assert.Single(sameName).Select(e => e.Name));
    }
}
