/*
 * Per-file comparison states, and the actions that can be chosen, when synchronizing a left and a
 * right side.
 */
namespace NeoFiles.Core.Sync;

public enum SyncAction { None, CopyToRight, CopyToLeft, DeleteLeft, DeleteRight }

public enum SyncState
{
    Equal,
    LeftOnly,
    RightOnly,
    LeftNewer,
    RightNewer,
    DifferentSize,
    DifferentContent,
}
