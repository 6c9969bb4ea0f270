/*
 * Test helpers: each TempDir makes its own fresh temporary folder, writes files and subfolders
 * beneath it (creating missing parents), and deletes the whole tree on Dispose; Hits collects
 * every result a file search yields into a list.
 */
namespace NeoFiles.Core.Tests;

/// <summary>A temporary folder for one test's input files, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("neofiles-test-").FullName;

    public string File(string relative, string content = "x", DateTime? modified = null)
    {
        var p = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllText(p, content);
        // This is set after writing, because the write itself would update the timestamp.
        if (modified is { } m) System.IO.File.SetLastWriteTime(p, m);
        return p;
    }

    public string Dir(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;

    public void Dispose()
    {
        // An IOException, such as a file still held open, is ignored so cleanup never fails the
        // test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Runs a search to its end, as the search window reads it.</summary>
public static class Hits
{
    public static async Task<List<Model.FileEntry>> Of(Search.SearchOptions o)
    {
        var hits = new List<Model.FileEntry>();
        await foreach (var e in Search.FileSearch.Start(o, null, default).ReadAllAsync()) hits.Add(e);
        return hits;
    }
}
