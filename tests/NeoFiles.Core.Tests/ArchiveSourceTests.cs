/*
 * Tests that ArchiveSource exposes zip, tar.gz and gz files as a read-only, browsable source.
 * Archives are built with ArchiveWriter from temporary folders. They are then listed, read,
 * expanded, copied out through TransferEngine into LocalSource, and searched with
 * SearchInArchives. Paths inside an archive are the archive path joined with the source separator,
 * and folders report size -1.
 */
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Search;

namespace NeoFiles.Core.Tests;

public class ArchiveSourceTests
{
    /// <summary>
    /// Builds src/pack holding three files, lists src recursively with both listing flags set, and
    /// packs the result into "a" plus the format's extension. The archive root therefore holds a
    /// single "pack" folder.
    /// </summary>
    private static async Task<string> Pack(TempDir t, PackFormat format)
    {
        t.File("src/pack/readme.txt", "hallo welt");
        t.File("src/pack/data/one.txt", "eins");
        t.File("src/pack/data/two.log", "zwei");
        var entries = (await LocalSource.Instance.ListAsync(t.Path + "/src", true, true, default)).ToList();
        var archive = Path.Combine(t.Path, "a" + ArchiveWriter.Extension(format));
        await ArchiveWriter.PackAsync(LocalSource.Instance, entries, archive, new PackOptions { Format = format }, new OperationControl(), null);
        return archive;
    }

    [Theory]
    [InlineData(PackFormat.Zip)]
    [InlineData(PackFormat.TarGz)]
    public async Task ListsReadsAndUnpacksThroughTheCopyEngine(PackFormat format)
    {
        using var t = new TempDir();
        using var src = new ArchiveSource(await Pack(t, format));
        var sep = src.Separator;

        var root = await src.ListAsync(src.ArchivePath, false, false, default);
        var pack = Assert.Single(root);
        Assert.True(pack.IsDirectory);
        Assert.Equal(-1, pack.Size);
        Assert.Equal(src.ArchivePath + sep + "pack", pack.FullPath);
        // The parent of the archive root is the folder holding the archive file, so moving up
        // leaves the archive.
        Assert.Equal(Path.GetDirectoryName(src.ArchivePath), src.GetParent(src.ArchivePath));

        var inner = await src.ListAsync(pack.FullPath, false, false, default);
        Assert.Equal(["data", "readme.txt"], inner.Select(e => e.Name).Order());
        var readme = inner.Single(e => e.Name == "readme.txt");
        // 10 is the byte length of "hallo welt".
        Assert.Equal(10, readme.Size);
        Assert.Equal(pack.FullPath, src.GetParent(readme.FullPath));
        var nested = await src.ListAsync(src.Combine(pack.FullPath, "data"), false, false, default);
        Assert.Equal(["one.txt", "two.log"], nested.Select(e => e.Name).Order());

        await using (var s = await src.OpenReadAsync(new TransferItem("readme.txt", readme.FullPath, false, readme.Size, readme.Modified), default))
            Assert.Equal("hallo welt", new StreamReader(s).ReadToEnd());

        var target = t.Dir("out");
        // The *.txt filter copies readme.txt and data/one.txt, skips two.log, and keeps the
        // pack/data folder structure under the target.
        var r = await TransferEngine.CopyAsync(src, root, LocalSource.Instance, target, false, new Wildcard("*.txt"),
            null, null, new OperationControl(), null);

        Assert.Empty(r.Errors);
        Assert.Equal("eins", File.ReadAllText(Path.Combine(target, "pack", "data", "one.txt")));
        Assert.Equal("hallo welt", File.ReadAllText(Path.Combine(target, "pack", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(target, "pack", "data", "two.log")));
        Assert.False(src.CanWrite);
        // The archive is read-only: CanWrite is false and asking for a write target throws.
        await Assert.ThrowsAsync<NotSupportedException>(() => src.OpenTargetAsync(src.ArchivePath, default));
    }

    [Fact]
    public async Task NamelessGzEntryIsListedAndUnpackedUnderTheArchiveName()
    {
        using var t = new TempDir();
        var file = t.File("daten.bin", "gepackte daten");
        // The entry is expected to take the archive's name without ".gz", so daten.bin.gz yields
        // daten.bin.
        var archive = file + ".gz";
        var entries = (await LocalSource.Instance.ListAsync(t.Path, true, true, default)).ToList();
        await ArchiveWriter.PackAsync(LocalSource.Instance, entries, archive, new PackOptions { Format = PackFormat.GZip }, new OperationControl(), null);
        using var src = new ArchiveSource(archive);

        var entry = Assert.Single(await src.ListAsync(src.ArchivePath, false, false, default));
        Assert.Equal(("daten.bin", false), (entry.Name, entry.IsDirectory));
        var target = t.Dir("out");
        var r = await TransferEngine.CopyAsync(src, [entry], LocalSource.Instance, target, false, null, null, null, new OperationControl(), null);
        Assert.Equal(1, r.Files);
        Assert.Equal("gepackte daten", File.ReadAllText(Path.Combine(target, "daten.bin")));
    }

    [Fact]
    public async Task FoldersThatExistOnlyInEntryPathsAreListed()
    {
        using var t = new TempDir();
        var path = Path.Combine(t.Path, "flat.zip");
        // Only a file entry is written, with no folder entries, so x and x/y can exist only as
        // derived from the entry path.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("x/y/z.txt").Open())) w.Write("z");
        using var src = new ArchiveSource(path);

        var x = Assert.Single(await src.ListAsync(src.ArchivePath, false, false, default));
        Assert.Equal(("x", true), (x.Name, x.IsDirectory));
        var y = Assert.Single(await src.ListAsync(x.FullPath, false, false, default));
        Assert.Equal(("y", true), (y.Name, y.IsDirectory));
        // ExpandAsync yields the folders before the file, as relative paths; backslashes are
        // normalised so the check works on any separator.
        Assert.Equal(["x", "x/y", "x/y/z.txt"], (await src.ExpandAsync([x], null, default)).Select(i => i.RelativePath.Replace('\\', '/')));
    }

    [Fact]
    public async Task SearchFindsFilesInsideArchivesByNameAndText()
    {
        using var t = new TempDir();
        var archive = await Pack(t, PackFormat.Zip);
        // Removing the source tree leaves the archive as the only place where a hit can come from.
        Directory.Delete(t.Path + "/src", true);

        var byName = await Hits.Of(new SearchOptions { Roots = [t.Path], NamePattern = "one.txt", SearchInArchives = true });
        var hit = Assert.Single(byName);
        // A hit inside an archive has the archive path joined to the inner path with the platform
        // separator.
        Assert.Equal(string.Join(Path.DirectorySeparatorChar, archive, "pack", "data", "one.txt"), hit.FullPath);

        var byText = await Hits.Of(new SearchOptions { Roots = [t.Path], NamePattern = "*", ContainsText = "welt", SearchInArchives = true });
        Assert.Equal("readme.txt", Assert.Single(byText).Name);

        // Without SearchInArchives, the same name finds nothing.
        var without = await Hits.Of(new SearchOptions { Roots = [t.Path], NamePattern = "one.txt" });
        Assert.Empty(without);
    }
}
