/*
 * Marks a file-system entry as a file or a directory.
 */
namespace SWCleanFix.Core.Enums;

public enum FileSystemItemType
{
    File,
    Directory
}
