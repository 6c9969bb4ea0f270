/*
 * Names the columns a file listing can be sorted by.
 */
namespace NeoFiles.Core.IO;

public enum SortColumn { Name, Extension, Size, Date, Attributes }
