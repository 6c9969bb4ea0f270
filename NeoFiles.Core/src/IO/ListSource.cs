namespace NeoFiles.Core.IO;
using NeoFiles.Core.Model;

/// <summary>
/// Quelle mit einer einmal aufgebauten Liste, die das Listing bedient.
/// Hineinkopieren und neue Ordner sind gesperrt (<c>CanWrite == false</c>);
/// Lesen, Loeschen und Umbenennen gehen an die lokalen Dateien.
/// Verwendet fuer die Zweigansicht und fuer die Suchergebnisse.
/// </summary>
public sealed class ListSource : IFileSource
{
    private readonly Func<CancellationToken, List<FileEntry>> _provider;

    public ListSource(string title, string home, Func<CancellationToken, List<FileEntry>> provider)
    {
        Title = title;
        Home = home;
        // The provider is called on every listing. Fixed drops entries whose path no longer
        // exists. It copies only name, path, type, size, date, attributes, IsLink and
        // RelativeDirectory, so Created, LinkTarget and Tag start empty.
        _provider = provider;
    }

    /// <summary>Zweigansicht ab dem uebergebenen Verzeichnis.
    /// Die relative Verzeichnisstruktur erscheint im Namen, nicht als Unterbaum.</summary>
    public static ListSource Branch(string root, bool hidden, bool system)
        => new("Zweigansicht", root, ct => LocalLister.ListBranch(root, hidden, system, 200000, ct)
            .Select(e => { e.DisplayName = e.RelativeDirectory is { Length: > 0 } rel
                ? rel + Path.DirectorySeparatorChar + e.Name : e.Name; return e; }).ToList());
    /// <summary>Fester Eintragssatz, bei dem der Name mit dem
    /// Unterordner vollstaendig dargestellt wird, Eintraege ohne vorhanden
    /// Quell-Datei werden herausgefiltert</summary>
    public static ListSource Fixed(string title, string home, IReadOnlyList<FileEntry> entries)
        => new(title, home, _ => entries.Where(e => File.Exists(e.FullPath) || Directory.Exists(e.FullPath))
            .Select(e => new FileEntry(e.Name, e.FullPath, e.IsDirectory, e.Size, e.Modified, e.Attributes)
                { RelativeDirectory = e.RelativeDirectory, IsLink = e.IsLink,
                  DisplayName = e.RelativeDirectory is { } rel ? Path.Combine(rel, e.Name) : e.FullPath }).ToList());

    public string Title { get; }
    public string? Home { get; }
    public string DisplayName => Title;
    public bool IsLocal => true;
    public bool CanWrite => false;
    public char Separator => Path.DirectorySeparatorChar;

    /// <summary>
    /// The path and the hidden/system flags are ignored, because the provider alone decides the
    /// contents.
    /// </summary>
    public Task<List<FileEntry>> ListAsync(string path, bool showHidden, bool showSystem, CancellationToken ct)
        => Task.Run(() => _provider(ct), ct);

    /// <summary>
    /// There is no parent level: null is returned for every path.
    /// </summary>
    public string? GetParent(string path) => null;
    public string Combine(string directory, string name) => Path.Combine(directory, name);
    /// <summary>
    /// The root always comes from Home, whatever path is passed.
    /// </summary>
    public string GetRoot(string path) => Path.GetPathRoot(Home) ?? Home!;

    /// <summary>
    /// The entries are local files, so expanding, reading, deleting and renaming go to the local
    /// source.
    /// </summary>
    public Task<List<TransferItem>> ExpandAsync(IReadOnlyList<FileEntry> entries, Wildcard? filter, CancellationToken ct)
        => LocalSource.Instance.ExpandAsync(entries, filter, ct);

    public Task<Stream> OpenReadAsync(TransferItem item, CancellationToken ct) =>
        LocalSource.Instance.OpenReadAsync(item, ct);

    /// <summary>
    /// Throws at the call itself instead of returning a faulted task, matching CanWrite being
    /// false.
    /// </summary>
    public Task<ITransferTarget> OpenTargetAsync(string directory, CancellationToken ct)
        => throw new NotSupportedException("In eine Ergebnisliste kann nicht kopiert werden.");

    public Task CreateDirectoryAsync(string path, CancellationToken ct)
        => throw new NotSupportedException("In einer Ergebnisliste können keine Ordner angelegt werden.");

    public Task DeleteAsync(TransferItem item, CancellationToken ct) =>
        LocalSource.Instance.DeleteAsync(item, ct);

    public Task RenameAsync(FileEntry entry, string newName, CancellationToken ct) =>
        LocalSource.Instance.RenameAsync(entry, newName, ct);

    public void Dispose() { }
}
