/*
 * Holds one panel entry: raw file data fixed at construction, plus display state (display name,
 * size, mark, thumbnail, icon) that raises PropertyChanged only when a value actually changes.
 * SizeFormat and AttrFormat produce the size and attribute texts the entry shows, and the
 * constructor splits file names into base name and extension.
 */
namespace NeoFiles.Core.Model;

using System.Globalization;

using System.ComponentModel;

using System.Runtime.CompilerServices;


/// <summary>
/// Eine Datei oder ein Ordner in einem Panel.
/// </summary>
public sealed class FileEntry : INotifyPropertyChanged
{
    private bool _isMarked;
    private long _size;
    private object? _icon;
    private string _displayName;
    private object? _thumb;

    public FileEntry(string name, string fullPath, bool isDirectory, long size, DateTime modified,
                     FileAttributes attributes = FileAttributes.None)
    {
        Name = name;
        _displayName = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        _size = size;
        Modified = modified;
        Attributes = attributes;
        if (!isDirectory)
        {
            // The dot may be neither first nor last: "archive.tar.gz" gives extension "gz" and
            // base "archive.tar", while ".gitignore" and "file." keep an empty extension.
            int dot = name.LastIndexOf('.');
            if (dot > 0 && dot < name.Length - 1)
            {
                Extension = name[(dot + 1)..];
                BaseName = name[..dot];
            }
        }
        // Folders and names without a usable extension take the whole name as BaseName.
        BaseName ??= name;
    }

    /// <summary>
    /// Size -1 makes SizeText empty for the parent, and DateTime.MinValue makes DateText empty.
    /// </summary>
    public static FileEntry Parent(string parentPath) => new("..", parentPath, true, -1, DateTime.MinValue)
    {
        IsParent = true
    };

    // ---------- Rohdaten, einmal gesetzt ----------
    public string Name { get; }
    public string FullPath { get; }
    public string? BaseName { get; }
    public string Extension { get; } = "";
    public bool IsDirectory { get; }
    public bool IsParent { get; private init; }
    public DateTime Modified { get; }
    public DateTime Created { get; init; }
    public FileAttributes Attributes { get; }
    public bool IsLink { get; init; }
    public string? LinkTarget { get; init; }
    public object? Tag { get; init; }

    // ---------- Optionale Felder je Quelle ----------
    /// <summary>
    /// Verzeichnis, in dem der Eintrag relativ zum Root liegt,
    /// oder <c>null</c>, wenn er ein normaler Ordnereintrag ist.
    /// </summary>
    public string? RelativeDirectory { get; init; }

    /// <summary>
    /// Anzeigename im Panel. Normale Panels nehmen <c>Name</c>, die Zweigansicht
    /// setzt den relativen Pfad davor ("Unterordner\Datei.txt").
    /// Die Sortierung bleibt auf <c>Name</c>.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (_displayName != value)
            {
                _displayName = value;
                OnChanged();
            }
        }
    }

    // ---------- Anzeige ----------
    public bool IsHidden => (Attributes & FileAttributes.Hidden) != 0;
    public bool IsSystem => (Attributes & FileAttributes.System) != 0;
    /// <summary>
    /// SizeText is notified too because it is derived from the size.
    /// </summary>
    public long Size { get => _size; set { if (_size != value) { _size = value; OnChanged(); OnChanged(nameof(SizeText)); } } }
    /// <summary>
    /// A negative folder size shows "&lt;DIR&gt;" (empty for ".."). Once a non-negative size is
    /// set, folders show bytes like files.
    /// </summary>
    public string SizeText => IsDirectory ? (_size < 0 ? (IsParent ? "" : "<DIR>") : SizeFormat.Bytes(_size)) : SizeFormat.Bytes(_size);
    public string DateText => Modified == DateTime.MinValue ? "" : Modified.ToString("dd.MM.yyyy HH:mm");
    public string AttributeText => IsParent ? "" : AttrFormat.Short(Attributes);

    /// <summary>
    /// The parent entry can never be marked; assignments to it are ignored.
    /// </summary>
    public bool IsMarked { get => _isMarked; set { if (_isMarked != value && !IsParent) { _isMarked = value; OnChanged(); } } }
    public object? Thumbnail { get => _thumb; set { if (_thumb != value) { _thumb = value; OnChanged(); } } }
    public object? Icon { get => _icon; set { if (_icon != value) { _icon = value; OnChanged(); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    void OnChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    public override string ToString() => FullPath;
}

public static class SizeFormat
{
    /// <summary>
    /// Negative sizes give an empty text. Otherwise digits are grouped by the current culture, e.g.
    /// 1234567 as "1,234,567" in an English culture.
    /// </summary>
    public static string Bytes(long size) => size < 0 ? "" : size.ToString("#,0", CultureInfo.CurrentCulture);

    public static string Short(long size)
    {
        if (size < 0) return "";
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double v = size; int i = 0;
        // Divides by 1024 until below 1024 or at PB. For example, 1536 becomes 1.5 after one step
        // and shows "1.5 KB", while 1023 stays "1023 B".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        if (i == 0) return $"{size} B";
        // Fewer decimals as the value grows: up to two below 10, one below 100, none above.
        return v.ToString(v < 10 ? "0.##" : v < 100 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + units[i];
    }
}

// -------------------- Attribute (rahs) --------------------
public static class AttrFormat
{
    /// <summary>
    /// Fixed positions read, archive, hidden, system; e.g. ReadOnly|Hidden gives "r-h-".
    /// </summary>
    public static string Short(FileAttributes a) =>
        new([(a & FileAttributes.ReadOnly) != 0 ? 'r' : '-',
             (a & FileAttributes.Archive) != 0 ? 'a' : '-',
             (a & FileAttributes.Hidden) != 0 ? 'h' : '-',
             (a & FileAttributes.System) != 0 ? 's' : '-']);
}
