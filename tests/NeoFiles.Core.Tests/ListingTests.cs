/*
 * Tests listing and its helpers: how LocalSource hides entries, how FileEntryComparer orders
 * entries, how Wildcard handles masks, and how ListSource builds branch and fixed lists. It also
 * checks that a folder link among search hits is deleted as the link, and how SizeFormat.Short
 * renders sizes.
 */
using System.Globalization;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Search;

namespace NeoFiles.Core.Tests;

public class ListingTests
{
    [Fact]
    public async Task LocalListingDropsHiddenEntriesUnlessAsked()
    {
        using var t = new TempDir();
        t.File("visible.txt");
        // The leading dot marks this entry as hidden: the plain listing drops it, and a listing
        // with both flags set returns it.
        t.File(".hidden");
        t.Dir("folder");

        var plain = await LocalSource.Instance.ListAsync(t.Path, false, false, default);
        var all = await LocalSource.Instance.ListAsync(t.Path, true, true, default);

        Assert.Equal(["folder", "visible.txt"], plain.Select(e => e.Name).Order());
        Assert.Equal([".hidden", "folder", "visible.txt"], all.Select(e => e.Name).Order());
        Assert.Equal(-1, all.Single(e => e.Name == "folder").Size);
    }

    /// <summary>
    /// Files sit under /x and are dated by day in January 2024. Folders have size -1 and day 9, so
    /// they are newer than every file.
    /// </summary>
    private static FileEntry F(string name, long size = 1, int day = 1) => new(name, "/x/" + name, false, size, new DateTime(2024, 1, day));
    private static FileEntry D(string name) => new(name, "/x/" + name, true, -1, new DateTime(2024, 1, 9));

    private static string[] Sorted(SortColumn column, bool descending, bool natural = true)
    {
        // The mix holds the parent entry, folders differing in case, numbered names for natural
        // order, and ties at size 3 and day 2 that the name must break.
        var list = new List<FileEntry> { F("x.abc", 3, 2), D("b"), F("Datei10.txt", 1, 3), FileEntry.Parent("/"), F("Datei2.txt", 3, 1), D("A"), F("a.txt", 3, 2) };
        list.Sort(new FileEntryComparer(column, descending, natural));
        return list.Select(e => e.Name).ToArray();
    }

    [Fact]
    public void ComparerKeepsParentAndFoldersFirstAndSortsByColumnWithNameTieBreak()
    {
        // The parent comes first, then folders A and b compared without case, then files, with
        // Datei2 before Datei10 in natural order.
        Assert.Equal(["..", "A", "b", "a.txt", "Datei2.txt", "Datei10.txt", "x.abc"], Sorted(SortColumn.Name, false));
        // Descending reverses folders and files, but the parent stays first.
        Assert.Equal(["..", "b", "A", "x.abc", "Datei10.txt", "Datei2.txt", "a.txt"], Sorted(SortColumn.Name, true));
        // Without natural order, digits compare as text, so '1' puts Datei10 before Datei2.
        Assert.Equal(["..", "A", "b", "a.txt", "Datei10.txt", "Datei2.txt", "x.abc"], Sorted(SortColumn.Name, false, natural: false));
        // abc sorts before txt, and the three .txt files fall back to name order.
        Assert.Equal(["..", "A", "b", "x.abc", "a.txt", "Datei2.txt", "Datei10.txt"], Sorted(SortColumn.Extension, false));
        // Datei10 has size 1; the three size-3 files are then ordered by name.
        Assert.Equal(["..", "A", "b", "Datei10.txt", "a.txt", "Datei2.txt", "x.abc"], Sorted(SortColumn.Size, false));
        Assert.Equal(["..", "A", "b", "Datei2.txt", "a.txt", "x.abc", "Datei10.txt"], Sorted(SortColumn.Date, false));
        // Descending date reverses the name tie-break too: b before A, and x.abc before a.txt.
        Assert.Equal(["..", "b", "A", "Datei10.txt", "x.abc", "a.txt", "Datei2.txt"], Sorted(SortColumn.Date, true));
    }

    [Fact]
    public void WildcardIncludesExcludesQuotedMasksAndExcludedFolders()
    {
        // ';' separates masks and '|' starts the exclude masks; matching ignores case, as A.DOC
        // shows.
        var w = new Wildcard("*.txt;*.doc|b*");
        Assert.True(w.IsMatch("a.txt"));
        Assert.True(w.IsMatch("A.DOC"));
        Assert.False(w.IsMatch("b.txt"));
        Assert.False(w.IsMatch("a.pdf"));

        // Quotes keep a mask with a space whole; otherwise a space separates masks.
        var quoted = new Wildcard("\"my file.txt\" *.md");
        Assert.True(quoted.IsMatch("my file.txt"));
        Assert.True(quoted.IsMatch("x.md"));
        Assert.False(quoted.IsMatch("file.txt"));

        // After '|', a mask ending in a backslash excludes a folder from descent, while the name
        // bin still matches "*".
        var noBin = new Wildcard("*|bin\\ *.tmp");
        Assert.False(noBin.IsDirectoryAllowed("bin"));
        Assert.True(noBin.IsDirectoryAllowed("src"));
        Assert.True(noBin.IsMatch("bin"));
        Assert.False(noBin.IsMatch("x.tmp"));
        // '?' matches exactly one character.
        Assert.True(new Wildcard("a?.txt").IsMatch("ab.txt"));
        Assert.False(new Wildcard("a?.txt").IsMatch("abc.txt"));
    }

    [Fact]
    public async Task BranchListsSubtreeFilesWithRelativeFolderAndFixedDropsGoneFiles()
    {
        using var t = new TempDir();
        t.File("a.txt");
        t.File("sub/b.txt");
        t.File("sub/deep/c.txt");
        var sep = Path.DirectorySeparatorChar;

        // Branch flattens the subtree into files only, with DisplayName holding the path relative
        // to the root.
        var branch = await ListSource.Branch(t.Path, false, false).ListAsync(t.Path, false, false, default);
        Assert.Equal(["a.txt", $"sub{sep}b.txt", $"sub{sep}deep{sep}c.txt"], branch.Select(e => e.DisplayName).Order());
        Assert.All(branch, e => Assert.False(e.IsDirectory));

        // The fixed list is checked again when listed, so the deleted b.txt drops out; listed
        // names are plain file names.
        var fixedList = ListSource.Fixed("Suche", t.Path, branch);
        File.Delete(Path.Combine(t.Path, "sub", "b.txt"));
        var listed = await fixedList.ListAsync("", false, false, default);
        Assert.Equal(["a.txt", "c.txt"], listed.Select(e => e.Name).Order());
        Assert.False(fixedList.CanWrite);

        // A folder link among search hits is deleted as the link, not through its target.
        t.File("target/inner.txt");
        Directory.CreateSymbolicLink(Path.Combine(t.Path, "link"), Path.Combine(t.Path, "target"));
        var hits = await Hits.Of(new SearchOptions { Roots = [t.Path], NamePattern = "link" });
        var links = ListSource.Fixed("Suche", t.Path, hits);
        await TransferEngine.DeleteAsync(links, await links.ListAsync("", false, false, default), null, new OperationControl(), null);
        Assert.False(Directory.Exists(Path.Combine(t.Path, "link")));
        Assert.True(File.Exists(Path.Combine(t.Path, "target", "inner.txt")));
    }

    [Fact]
    public void ShortSizesUseBinaryUnitsAndRoundByMagnitude()
    {
        // Invariant culture fixes '.' as the decimal sign.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0 B", SizeFormat.Short(0));
        Assert.Equal("1023 B", SizeFormat.Short(1023));
        Assert.Equal("1.5 KB", SizeFormat.Short(1536));
        // 150000/1024 is about 146.5; at 100 and above no decimals are shown, while below 10 two
        // are shown (1.23 GB).
        Assert.Equal("146 KB", SizeFormat.Short(150_000));
        Assert.Equal("12.3 MB", SizeFormat.Short((long)(12.3 * 1024 * 1024)));
        Assert.Equal("1.23 GB", SizeFormat.Short((long)(1.234 * 1024 * 1024 * 1024)));
        // A negative size, as folders carry, renders as empty text.
        Assert.Equal("", SizeFormat.Short(-1));
    }
}
