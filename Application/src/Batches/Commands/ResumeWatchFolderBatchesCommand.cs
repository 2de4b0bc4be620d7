/*
 * Request message carrying watch folder ids, with an empty list unless one is set.
 */
using MediatR;

namespace Application.Batches.Commands;

public record ResumeWatchFolderBatchesCommand : IRequest
{
    public List<long> WatchFolderIds { get; init; } = [];
}
