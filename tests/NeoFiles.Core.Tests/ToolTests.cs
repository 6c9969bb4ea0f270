/*
 * Tests the packing, splitting, checksum, Base64, text-diff and encoding-detection tools, checking
 * their output with independent readers where one exists. Pack lists a source folder through
 * LocalSource and hands the entries to ArchiveWriter. The archives are then opened with ZipFile,
 * TarReader and GZipStream from the base library. The other tests write files into a TempDir, run
 * one tool, and compare its results or files with known values.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using NeoFiles.Core.Archives;
using NeoFiles.Core.IO;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Tools;

namespace NeoFiles.Core.Tests;

public class ToolTests
{
    /// <summary>
    /// from names the folder whose listed entries are packed, so archive paths are relative to that
    /// folder.
    /// </summary>
    private static async Task<OperationResult> Pack(TempDir t, string archive, PackFormat format, bool move = false, string from = "src")
    {
        var entries = await LocalSource.Instance.ListAsync(Path.Combine(t.Path, from), true, true, default);
        return await ArchiveWriter.PackAsync(LocalSource.Instance, entries, Path.Combine(t.Path, archive),
            new PackOptions { Format = format, MoveToArchive = move }, new OperationControl(), null);
    }

    /// <summary>
    /// Maps each tar entry name to its text; an entry without a data stream, such as a folder, maps
    /// to the empty string.
    /// </summary>
    private static Dictionary<string, string> ReadTar(Stream s)
    {
        var result = new Dictionary<string, string>();
        using var tar = new TarReader(s);
        while (tar.GetNextEntry() is { } e)
            result[e.Name] = e.DataStream is null ? "" : new StreamReader(e.DataStream).ReadToEnd();
        return result;
    }

    [Fact]
    public async Task PacksZipTarTarGzAndGzThatTheBclReadsBack()
    {
        using var t = new TempDir();
        t.File("src/docs/a.txt", "alpha");
        t.File("src/docs/sub/b.txt", "beta");
        t.File("src/top.txt", "top");
        // Folders appear as entries ending in / with empty content in both zip and tar.
        var expected = new Dictionary<string, string> { ["docs/"] = "", ["docs/a.txt"] = "alpha", ["docs/sub/"] = "", ["docs/sub/b.txt"] = "beta", ["top.txt"] = "top" };

        var zipResult = await Pack(t, "a.zip", PackFormat.Zip);
        using (var zip = ZipFile.OpenRead(Path.Combine(t.Path, "a.zip")))
            Assert.Equal(expected, zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd()));
        // Bytes is the sum of the file contents: alpha, beta and top give 5 + 4 + 3 = 12.
        Assert.Equal((3, 2, 12L), (zipResult.Files, zipResult.Folders, zipResult.Bytes));

        await Pack(t, "a.tar", PackFormat.Tar);
        using (var s = File.OpenRead(Path.Combine(t.Path, "a.tar"))) Assert.Equal(expected, ReadTar(s));
        await Pack(t, "a.tar.gz", PackFormat.TarGz);
        using (var s = new GZipStream(File.OpenRead(Path.Combine(t.Path, "a.tar.gz")), CompressionMode.Decompress)) Assert.Equal(expected, ReadTar(s));

        // A GZip file holds a single stream, so it is fed the folder that contains only b.txt.
        var gz = await Pack(t, "b.txt.gz", PackFormat.GZip, from: "src/docs/sub");
        using (var s = new GZipStream(File.OpenRead(Path.Combine(t.Path, "b.txt.gz")), CompressionMode.Decompress))
            Assert.Equal("beta", new StreamReader(s).ReadToEnd());
        Assert.Equal(1, gz.Files);
    }

    [Fact]
    public async Task MoveToArchiveRemovesOriginalsAndGzWithoutFileThrows()
    {
        using var t = new TempDir();
        t.File("src/docs/a.txt", "alpha");
        t.File("src/b.txt", "beta");
        t.Dir("empty/folder");

        // Moving into the archive removes every packed entry but leaves the src folder itself; the
        // zip holds docs/, docs/a.txt and b.txt.
        await Pack(t, "moved.zip", PackFormat.Zip, move: true);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(t.Path, "src")));
        using (var zip = ZipFile.OpenRead(Path.Combine(t.Path, "moved.zip")))
            Assert.Equal(3, zip.Entries.Count);

        // The empty source holds only a folder, so a GZip pack has no file to take; it must throw
        // IOException and leave no archive file behind.
        await Assert.ThrowsAsync<IOException>(() => Pack(t, "none.gz", PackFormat.GZip, from: "empty"));
        Assert.False(File.Exists(Path.Combine(t.Path, "none.gz")));

        // GZ packs only the first file, so only that one is moved.
        t.File("two/a.txt");
        t.File("two/b.txt");
        await Pack(t, "two.gz", PackFormat.GZip, move: true, from: "two");
        Assert.Single(Directory.GetFiles(Path.Combine(t.Path, "two")));
    }

    [Fact]
    public async Task SplitAndCombineCheckTheCrc()
    {
        using var t = new TempDir();
        // 2500 bytes split into 1000-byte parts gives two full parts and a 500-byte rest, numbered
        // with three digits after the base name.
        var data = Enumerable.Range(0, 2500).Select(i => (byte)(i * 31)).ToArray();
        var file = Path.Combine(t.Path, "daten.bin");
        File.WriteAllBytes(file, data);
        var parts = t.Dir("parts");

        var split = await FileSplitter.SplitAsync(file, parts, 1000, new OperationControl(), null);
        Assert.Equal(3, split.Files);
        Assert.Equal([1000L, 1000L, 500L], new[] { "001", "002", "003" }.Select(n => new FileInfo(Path.Combine(parts, "daten." + n)).Length));

        var first = Path.Combine(parts, "daten.001");
        // Combining starts from the first part and writes the file back under its original name
        // daten.bin in the target folder.
        var (result, output, ok) = await FileSplitter.CombineAsync(first, t.Dir("out"), new OperationControl(), null);
        Assert.Equal((1, true), (result.Files, ok));
        Assert.Equal(Path.Combine(t.Path, "out", "daten.bin"), output);
        Assert.Equal(data, File.ReadAllBytes(output));

        var second = Path.Combine(parts, "daten.002");
        var damaged = File.ReadAllBytes(second);
        // Flipping one byte in the middle part keeps every size the same, so only the CRC check
        // can notice the change.
        damaged[10] ^= 0xFF;
        File.WriteAllBytes(second, damaged);
        Assert.False((await FileSplitter.CombineAsync(first, t.Dir("out2"), new OperationControl(), null)).CrcOk);

        File.Delete(Path.Combine(parts, "daten.crc"));
        // Once the daten.crc file is deleted, CrcOk is null rather than false.
        Assert.Null((await FileSplitter.CombineAsync(first, t.Dir("out3"), new OperationControl(), null)).CrcOk);
    }

    /// <summary>
    /// Expected lines for abc.txt: CRC32 writes the name and then uppercase hex, while the other
    /// kinds write hex, then * and the name.
    /// </summary>
    [Theory]
    [InlineData(HashKind.Crc32, "abc.txt 352441C2")]
    [InlineData(HashKind.Md5, "900150983cd24fb0d6963f7d28e17f72 *abc.txt")]
    [InlineData(HashKind.Sha1, "a9993e364706816aba3e25717850c26c9cd0d89d *abc.txt")]
    [InlineData(HashKind.Sha256, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad *abc.txt")]
    [InlineData(HashKind.Sha512, "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f *abc.txt")]
    public async Task ChecksumFilesAreCreatedAndVerified(HashKind kind, string line)
    {
        using var t = new TempDir();
        var abc = t.File("abc.txt", "abc");
        var other = t.File("sub/other.txt", "other");
        // The checksum file's extension comes from the kind, and FromExtension must map it back to
        // the same kind.
        var sums = Path.Combine(t.Path, "alle" + Checksums.Extension(kind));
        Assert.Equal(kind, Checksums.FromExtension(sums));

        var created = await Checksums.CreateAsync([abc, other], sums, kind, new OperationControl(), null);
        Assert.Equal(2, created.Files);
        Assert.Contains(line, File.ReadAllLines(sums));

        var fine = await Checksums.VerifyAsync(sums, new OperationControl(), null);
        Assert.All(fine, r => Assert.Equal(("OK", true), (r.Message, r.Ok)));
        Assert.Equal(2, fine.Count);

        // The content changes while the length stays the same, and the other file is deleted, so
        // the run reports one of each failure message.
        File.WriteAllText(abc, "abd");
        File.Delete(other);
        var broken = await Checksums.VerifyAsync(sums, new OperationControl(), null);
        Assert.Equal(["Datei fehlt", "Prüfsumme falsch"], broken.Select(r => r.Message).Order());
        Assert.All(broken, r => Assert.False(r.Ok));
    }

    [Fact]
    public void Base64EncodeThenDecodeGivesTheBytesUnderTheHeaderName()
    {
        using var t = new TempDir();
        var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // A non-ASCII file name checks that the name stored in the encoded header survives
        // decoding.
        var file = Path.Combine(t.Path, "Grüße.png");
        File.WriteAllBytes(file, data);
        var encoded = Path.Combine(t.Path, "versand.b64");

        FileCodec.EncodeBase64(file, encoded);
        var decoded = FileCodec.DecodeBase64(encoded, t.Dir("out"));

        Assert.Equal(Path.Combine(t.Path, "out", "Grüße.png"), decoded);
        Assert.Equal(data, File.ReadAllBytes(decoded));
        // Every encoded line must be 76 characters or fewer.
        Assert.All(File.ReadAllLines(encoded), l => Assert.True(l.Length <= 76));
    }

    [Fact]
    public void TextDiffPairsChangesAndNumbersInsertsAndDeletes()
    {
        // A replaced line pairs up with its replacement as one Changed row that carries both line
        // numbers; extra new lines become Inserted rows with no left side.
        var rows = TextDiff.Compare(["x", "y", "z", "w", "gone"], ["x", "Y2", "z", "w", "new1", "new2"]);
        Assert.Equal([
            new DiffLine(DiffKind.Same, 1, "x", 1, "x"),
            new DiffLine(DiffKind.Changed, 2, "y", 2, "Y2"),
            new DiffLine(DiffKind.Same, 3, "z", 3, "z"),
            new DiffLine(DiffKind.Same, 4, "w", 4, "w"),
            new DiffLine(DiffKind.Changed, 5, "gone", 5, "new1"),
            new DiffLine(DiffKind.Inserted, null, null, 6, "new2"),
        ], rows);

        Assert.Equal([DiffKind.Same, DiffKind.Deleted, DiffKind.Same], TextDiff.Compare(["a", "b", "c"], ["a", "c"]).Select(r => r.Kind));
        Assert.Equal(new DiffLine(DiffKind.Deleted, 2, "b", null, null), TextDiff.Compare(["a", "b", "c"], ["a", "c"])[1]);
        // Case and whitespace are ignored only when asked; ignoring case alone still sees the
        // doubled space.
        Assert.Equal(DiffKind.Changed, TextDiff.Compare(["Hallo Welt"], ["hallo  welt"]).Single().Kind);
        Assert.Equal(DiffKind.Changed, TextDiff.Compare(["Hallo Welt"], ["hallo  welt"], ignoreCase: true).Single().Kind);
        Assert.Equal(DiffKind.Same, TextDiff.Compare(["Hallo Welt"], ["hallo  welt"], ignoreCase: true, ignoreWhitespace: true).Single().Kind);

        // Lines only added: the result is plain inserts, without Myers' per-round snapshots.
        var before = GC.GetAllocatedBytesForCurrentThread();
        var added = TextDiff.Compare(["a"], ["a", .. Enumerable.Range(0, 5000).Select(i => "z" + i)]);
        // A 20 MB allocation limit for 5000 inserted lines keeps the insert-only path from
        // allocating in proportion to the edit rounds.
        Assert.True(GC.GetAllocatedBytesForCurrentThread() - before < 20_000_000);
        Assert.Equal(5000, added.Count(r => r.Kind == DiffKind.Inserted));
    }

    [Fact]
    public void EncodingDetectionAndBinaryHeuristic()
    {
        // A leading byte-order mark selects an encoding whose own preamble is three bytes long.
        Assert.Equal(3, TextEncodingDetector.Detect([0xEF, 0xBB, 0xBF, 0x41]).GetPreamble().Length);
        Assert.Equal(Encoding.Unicode, TextEncodingDetector.Detect([0xFF, 0xFE, 0x41, 0]));
        Assert.Equal(Encoding.BigEndianUnicode, TextEncodingDetector.Detect([0xFE, 0xFF, 0, 0x41]));
        // Without a mark, text with a zero at every odd byte position is recognised as
        // little-endian UTF-16.
        Assert.Equal(Encoding.Unicode, TextEncodingDetector.Detect(Encoding.Unicode.GetBytes(new string('a', 100))));
        var utf8 = TextEncodingDetector.Detect(Encoding.UTF8.GetBytes("Grüße"));
        // Valid UTF-8 without a mark gives a UTF-8 encoding that writes no preamble.
        Assert.Equal(("utf-8", 0), (utf8.WebName, utf8.GetPreamble().Length));
        // Bytes that are not valid UTF-8 fall back to code page 1252.
        Assert.Equal(1252, TextEncodingDetector.Detect([0x47, 0x72, 0xFC, 0xDF, 0x65]).CodePage);

        Assert.False(TextEncodingDetector.LooksBinary("ganz normaler Text\r\n\tmit Tab"u8));
        // A zero byte marks the data as binary unless a UTF-16 mark comes first; a run of control
        // bytes does too, and empty input counts as text.
        Assert.True(TextEncodingDetector.LooksBinary([0x41, 0x00, 0x42]));
        Assert.False(TextEncodingDetector.LooksBinary([0xFF, 0xFE, 0x41, 0x00]));
        Assert.True(TextEncodingDetector.LooksBinary(Enumerable.Repeat((byte)0x01, 50).Concat(Enumerable.Repeat((byte)0x41, 50)).ToArray()));
        Assert.False(TextEncodingDetector.LooksBinary([]));
    }
}
