/*
 * Contract for downloading one batch item, given part numbers already completed and separate pause
 * and cancel tokens; it returns a TransferExecutionResult value.
 */
using Application.Downloads.Models;
using Application.Services;
using Domain.Entities;
using Domain.Enums;
using Downloader;
using Downloader.Models;
using Microsoft.Extensions.Logging;

namespace Application.Downloads;

public interface IDownloadManager
{
    Task<TransferExecutionResult> DownloadAssetAsync(
        BatchItem asset,
        List<int> completedPartNumbers,
        CancellationToken pauseToken,
        CancellationToken cancelToken);
}
