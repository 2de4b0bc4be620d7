namespace Application.Services;

/// <summary>
/// Keys of the task pools that run one transfer per task, one pool per direction.
/// </summary>
public static class WorkerPoolKeys
{
    public const string UploadTaskPool = "UploadTaskPool";
    public const string DownloadTaskPool = "DownloadTaskPool";
}
