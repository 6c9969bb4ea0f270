/*
 * Choices for resolving a name conflict or reacting to an error during an operation.
 */
namespace NeoFiles.Core.Ops;

public enum ConflictAction
{
    Overwrite,
    Skip,
    Rename,
    Cancel,
    OverwriteAll,
    SkipAll,
    OverwriteOlderAll,
    RenameAll,
}

public enum ErrorAction { Retry, Skip, SkipAll, Cancel }
