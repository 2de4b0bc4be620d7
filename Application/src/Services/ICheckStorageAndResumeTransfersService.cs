/*
 * Contract for handling the next batch in the storage check and transfer resume step.
 */
using Application.Uploads.Services;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public interface ICheckStorageAndResumeTransfersService
{
    Task ProcessNextBatchAsync(CancellationToken cancellationToken);
}
