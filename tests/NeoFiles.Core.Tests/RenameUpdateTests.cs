/*
 * Checks the multi-rename preview and execution, plus the update check's feed parsing and version
 * comparison. Photos supplies two fixed entries whose names, dates and parent folder feed the mask
 * tokens. Names runs Preview on those entries and keeps only the new names. The update tests give
 * Evaluate a JSON feed built by Latest and compare the returned offer with the running version
 * string.
 */
using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Rename;
using NeoFiles.Core.Updates;

namespace NeoFiles.Core.Tests;

public class RenameUpdateTests
{
    /// <summary>
    /// Two one-byte entries dated a day apart, so [d] yields different dates; the parent folder
    /// name is what [P] expands to.
    /// </summary>
    private static List<FileEntry> Photos(string dir) =>
    [
        new("Foto_001.jpeg", Path.Combine(dir, "Foto_001.jpeg"), false, 1, new DateTime(2024, 3, 9, 8, 7, 6)),
        new("Foto_002.jpeg", Path.Combine(dir, "Foto_002.jpeg"), false, 1, new DateTime(2024, 3, 10, 8, 7, 6)),
    ];

    private static string[] Names(MultiRenameOptions o) =>
        MultiRename.Preview(Photos(Path.Combine(Path.GetTempPath(), "Urlaub")), o).Select(p => p.NewName).ToArray();

    [Fact]
    public void PreviewExpandsTokensReplacesAndChangesCase()
    {
        // [C10+5:3] counts from 10 in steps of 5 with three digits, so the first file gets 010 and
        // the second 015.
        Assert.Equal(["Foto_001_010.jpeg", "Foto_002_015.jpeg"], Names(new() { NameMask = "[N]_[C10+5:3]" }));
        // [C7] starts the counter at 7, [N1-4] takes characters 1 to 4 of the name, and [E1-3]
        // keeps the first three characters of the extension, so jpeg becomes jpe.
        Assert.Equal(["7-Foto.jpe", "8-Foto.jpe"], Names(new() { NameMask = "[C7]-[N1-4]", ExtensionMask = "[E1-3]" }));
        // [N-4] keeps the last four characters of the name: Foto_001 gives _001.
        Assert.Equal(["_001.jpeg", "_002.jpeg"], Names(new() { NameMask = "[N-4]" }));
        Assert.Equal(["Urlaub 2024-03-09.jpeg", "Urlaub 2024-03-10.jpeg"], Names(new() { NameMask = "[P] [d]" }));
        // Doubled brackets give a literal [N], and [C] with no arguments counts from 1.
        Assert.Equal(["[N]1.jpeg", "[N]2.jpeg"], Names(new() { NameMask = "[[N]][C]" }));
        // Search and Replace are split on | into pairs, and matching ignores case by default: foto
        // becomes Bild and _ becomes -.
        Assert.Equal(["Bild-001.jpeg", "Bild-002.jpeg"], Names(new() { Search = "foto|_", Replace = "Bild|-" }));
        Assert.Equal(["Foto_001.jpeg", "Foto_002.jpeg"], Names(new() { Search = "foto", Replace = "x", SearchMatchCase = true }));
        Assert.Equal(["Foto_n001.jpeg", "Foto_n002.jpeg"], Names(new() { Search = @"(\d+)", Replace = "n$1", SearchRegex = true }));
        // By default search and replace touch only the name part; SearchIncludesExtension lets
        // them reach jpeg.
        Assert.Equal(["Foto_001.jpg", "Foto_002.jpg"], Names(new() { Search = "jpeg", Replace = "jpg", SearchIncludesExtension = true }));
        Assert.Equal(["FOTO_001.JPEG", "FOTO_002.JPEG"], Names(new() { Case = CaseMode.Upper }));
        Assert.Equal(["foto_001.jpeg", "foto_002.jpeg"], Names(new() { Case = CaseMode.Lower }));

        // With [N1-4] both files become Foto.jpeg; only the second one is flagged, so the first
        // holder of a name stays valid.
        var flagged = MultiRename.Preview(Photos("/x"), new MultiRenameOptions { NameMask = "[N1-4]" });
        Assert.Equal([null, "Doppelter Name"], flagged.Select(p => p.Error));
        var invalid = MultiRename.Preview(Photos("/x"), new MultiRenameOptions { NameMask = "a/b" });
        Assert.All(invalid, p => Assert.Equal("Ungültige Zeichen", p.Error));
        // An unrecognised token such as [N9x] sets an error on every entry.
        Assert.All(MultiRename.Preview(Photos("/x"), new MultiRenameOptions { NameMask = "[N9x]" }), p => Assert.NotNull(p.Error));
    }

    [Fact]
    public async Task ExecuteSwapsNamesAndUndoRestoresThem()
    {
        using var t = new TempDir();
        t.File("a.txt", "A");
        t.File("b.txt", "B");
        var entries = (await LocalSource.Instance.ListAsync(t.Path, true, true, default)).OrderBy(e => e.Name).ToList();

        // Each target name is the other file's current name, so the swap must not overwrite either
        // file; the file count after Undo shows that no extra file is left behind.
        var log = MultiRename.Execute([new RenamePreview(entries[0], "b.txt", null), new RenamePreview(entries[1], "a.txt", null)]);

        Assert.Equal(2, log.Count);
        Assert.Equal(("B", "A"), (File.ReadAllText(t.Path + "/a.txt"), File.ReadAllText(t.Path + "/b.txt")));
        MultiRename.Undo(log);
        Assert.Equal(("A", "B"), (File.ReadAllText(t.Path + "/a.txt"), File.ReadAllText(t.Path + "/b.txt")));
        Assert.Equal(2, Directory.GetFiles(t.Path).Length);
    }

    /// <summary>
    /// Builds a one-program update feed whose exe entry carries the URL, hash and size that the
    /// check validates.
    /// </summary>
    private static string Latest(string version = "1.5.0", string commit = "abc1234.2", string url = "https://example.test/NeoFiles.exe",
        string sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef") => $$"""
        {"programs": [{"name": "neofiles", "version": "{{version}}", "commit": "{{commit}}",
          "files": {"exe": {"url": "{{url}}", "sha256": "{{sha}}", "size": 1234} } }]}
        """;

    [Fact]
    public void UpdateCheckOffersOnlyRealUpdates()
    {
        // An older running version gets an offer whose Label is just the version.
        var offer = UpdateCheck.Evaluate(Latest(), "1.4.9");
        Assert.NotNull(offer);
        Assert.Equal(("1.5.0", "1.5.0", 1234L, "https://example.test/NeoFiles.exe"), (offer.Version, offer.Label, offer.Size, offer.DownloadUrl));

        Assert.Null(UpdateCheck.Evaluate(Latest(), "1.5.0"));
        // Text after + is compared with the feed's commit; the same commit, or a newer local
        // version, gives no offer.
        Assert.Null(UpdateCheck.Evaluate(Latest(), "1.5.0+abc1234.2"));
        Assert.Null(UpdateCheck.Evaluate(Latest(), "1.6.0"));
        // The same commit with a lower trailing number (.1 against .2) gives an offer with the
        // icon note added; a different commit gives an offer labelled with the feed's commit.
        Assert.Equal("1.5.0 (abc1234, neue Icons)", UpdateCheck.Evaluate(Latest(), "1.5.0+abc1234.1")?.Label);
        Assert.Equal("1.5.0 (abc1234)", UpdateCheck.Evaluate(Latest(), "1.5.0+fff9999")?.Label);
        // A plain http URL, a malformed hash such as abc, or an empty program list each make
        // Evaluate return null.
        Assert.Null(UpdateCheck.Evaluate(Latest(url: "http://example.test/NeoFiles.exe"), "1.0"));
        Assert.Null(UpdateCheck.Evaluate(Latest(sha: "abc"), "1.0"));
        Assert.Null(UpdateCheck.Evaluate("""{"programs": []}""", "1.0"));
    }

    [Fact]
    public void VersionsCompareByNumbersThenSuffix()
    {
        // Missing parts count as zero, and parts compare as numbers (10 beats 9). A release
        // outranks the same version with a - suffix. Suffixes compare as text, so rc10 sorts
        // before rc2. The numeric part decides before the suffix does, so 2.0-alpha still beats
        // 1.9.
        Assert.Equal(0, UpdateCheck.CompareVersions("1.2", "1.2.0"));
        Assert.True(UpdateCheck.CompareVersions("1.10", "1.9") > 0);
        Assert.True(UpdateCheck.CompareVersions("1.2.0", "1.2.0-beta") > 0);
        Assert.True(UpdateCheck.CompareVersions("1.2.0-beta", "1.2.0") < 0);
        Assert.True(UpdateCheck.CompareVersions("1.0-rc10", "1.0-rc2") < 0);
        Assert.True(UpdateCheck.CompareVersions("2.0-alpha", "1.9") > 0);
    }
}
