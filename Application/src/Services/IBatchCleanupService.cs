/*
 * Three cleanup contracts: one cleans up the next batch, and the other two delete a batch's
 * downloaded or uploaded files, chosen by its numeric batch id.
 */
using Domain.Entities;
using Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public interface IBatchCleanupService
{
    Task CleanupNextBatchAsync(CancellationToken cancellationToken);
}

public interface IDownloadBatchCleanupService
{
    Task DeleteDownloadedFilesAsync(long batchId, CancellationToken cancellationToken);
}

public interface IUploadBatchCleanupService
{
    Task DeleteUploadedFilesAsync(long batchId, CancellationToken cancellationToken);
}
