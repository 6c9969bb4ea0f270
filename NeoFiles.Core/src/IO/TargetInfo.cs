namespace NeoFiles.Core.IO;
/// <summary>Was am Ziel unter einem bestimmten Namen vorhanden ist.</summary>
public sealed record TargetInfo(bool Exists, bool IsDirectory, long Size = 0, DateTime Modified = default);
