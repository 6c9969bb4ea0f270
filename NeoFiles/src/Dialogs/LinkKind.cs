namespace NeoFiles.Dialogs;

/// <summary>The kinds of link the link dialog offers.</summary>
public enum LinkKind { Shortcut, Symbolic, Hard, Junction }
