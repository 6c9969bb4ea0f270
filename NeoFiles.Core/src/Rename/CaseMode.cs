/*
 * Letter-case transformations a rename can apply to names.
 */
namespace NeoFiles.Core.Rename;

public enum CaseMode { Unchanged, Lower, Upper, FirstUpper, WordsUpper }
