/*
 * Request naming a MaxTasks limit and optional tracked item ids, answered with a
 * QueueDownloadAssetsResponse.
 */
namespace Application.Downloads.Commands;

public record QueueDownloadAssetsCommand(int MaxTasks, List<long>? TrackedItemIds = null) : IApplicationRequest<QueueDownloadAssetsResponse>
{
}
