/*
 * Per-user settings for the background workers: how often each worker runs, in milliseconds, plus
 * the number of hashing workers and the transfer retry cap.
 */
using Domain.Common;

namespace Domain.Entities;

public class AppConfiguration : BaseEntity
{
    public long CurrentUserId { get; set; }
    public User CurrentUser { get; set; } = null!;

    public int PrepareDownloadsIntervalMs { get; set; } = 1000;

    public int DownloadWorkerIntervalMs { get; set; } = 1000;

    public int UploadWorkerIntervalMs { get; set; } = 1000;

    public int VerificationWorkerIntervalMs { get; set; } = 1000;

    public int ScanFoldersIntervalMs { get; set; } = 500;

    public int FileHashWorkerIntervalMs { get; set; } = 1000;
    /// <summary>
    /// One fewer than the logical processor count; for example, 8 processors give 7 hashing
    /// workers.
    /// </summary>
    public int FileHashWorkerCount { get; set; } = Environment.ProcessorCount - 1;

    public int UpdateBatchStatusWorkerIntervalMs { get; set; } = 1000;

    public int RetryWorkerIntervalMs { get; set; } = 1000;

    public int MaxTransferRetries { get; set; } = 30;

    public int GetDownloadUrlsIntervalMs { get; set; } = 1000;

    public int CreateAssetsForUploadIntervalMs { get; set; } = 1000;

    public int PollUploadedAssetStatusWorkerIntervalMs { get; set; } = 5000;

    public int CalculateBatchStatsWorkerIntervalMs { get; set; } = 1000;

    public int SaveTransfersStateWorkerIntervalMs { get; set; } = 1000;

    public int SaveFilePartsWorkerIntervalMs { get; set; } = 1000;
}
