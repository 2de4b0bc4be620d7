/*
 * Contract for a cancellable pass that updates batch statuses.
 */
namespace Application.Services;

public interface IBatchStatusService
{
    Task UpdateBatchStatusesAsync(CancellationToken cancellationToken);
}
