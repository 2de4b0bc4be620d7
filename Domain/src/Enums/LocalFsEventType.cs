/*
 * Kinds of local file-system change, including overflow, scan discovery and unknown.
 */
namespace Domain.Enums;

public enum LocalFsEventType
{
    Created,
    Deleted,
    Modified,
    Renamed,
    Moved,
    Overflow,
    ScanDiscovered,
    Unknown

}
