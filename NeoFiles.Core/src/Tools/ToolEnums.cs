/*
 * Kinds of difference in a comparison, and the supported checksum algorithms.
 */
namespace NeoFiles.Core.Tools;

public enum DiffKind { Same, Deleted, Inserted, Changed }

public enum HashKind { Crc32, Md5, Sha1, Sha256, Sha512 }
