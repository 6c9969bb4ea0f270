namespace NeoFiles.Services;

/// <summary>How a panel tab shows its folder: columns, or small pictures of image files.</summary>
public enum ViewMode { Details, Thumbnails }
