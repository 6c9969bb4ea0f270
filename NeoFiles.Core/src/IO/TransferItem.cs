using System.IO;
namespace NeoFiles.Core.IO;

/// <summary>Ein Eintrag einer Transferliste, bereits mit relativem Pfad.</summary>
public sealed record TransferItem(string RelativePath, string SourcePath, bool IsDirectory, long Size,
                                  DateTime Modified, FileAttributes Attributes = FileAttributes.None, object? Tag = null);
