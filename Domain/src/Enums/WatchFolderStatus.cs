/*
 * Operating state of a watch folder: enabled, paused, error or disabled.
 */
namespace Domain.Enums;

public enum WatchFolderStatus
{
    Enabled, Paused, Error, Disabled
}
