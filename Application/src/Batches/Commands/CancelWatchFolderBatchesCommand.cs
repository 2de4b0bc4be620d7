using Application.Common.Interfaces;
using MediatR;

namespace Application.Batches.Commands;

/// <summary>
/// Command to cancel batches associated with specific watch folders.
/// </summary>
public record CancelWatchFolderBatchesCommand : IRequest
{
    /// <summary>
    /// Empty by default, so a request with no ids names no folders.
    /// </summary>
    public List<long> WatchFolderIds { get; init; } = [];
}
