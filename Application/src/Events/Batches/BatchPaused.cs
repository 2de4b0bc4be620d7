/*
 * Event raised when a batch is paused, with its id, name, CI space, direction, pause source, and
 * whether it is a catalog batch.
 */
using Domain.Common;
using Domain.Enums;

namespace Application.Events.Batches;

public class BatchPaused : BaseEvent
{
    public required long BatchId { get; init; }

    public required string BatchName { get; init; }

    public required string CiSpaceId { get; init; }

    public required TransferDirection Direction { get; init; }

    public required BatchPauseSource PauseSource { get; init; }

    public required bool IsCatalog { get; init; }
}
