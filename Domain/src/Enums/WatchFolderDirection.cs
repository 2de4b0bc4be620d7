/*
 * Whether a watch folder syncs UploadToCi or DownloadFromCi.
 */
namespace Domain.Enums;

public enum WatchFolderDirection
{
    UploadToCi,DownloadFromCi
}
