namespace NeoFiles.Windows;

/// <summary>How the viewer shows a file; Auto decides by extension and content.</summary>
public enum ViewerMode { Auto, Text, Hex, Image, Media }
