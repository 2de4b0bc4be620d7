/*
 * Reacts to a transfer running out of storage. It logs a warning, then sends a PauseBatchCommand
 * tagged with the InsufficientStorage pause source.
 */
using Application.Batches.Commands;
using Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Events.Transfers;

public class TransferInsufficientStorage : TransferEventBase
{
}

public class TransferInsufficientStorageNotificationHandler(ISender sender, ILogger<TransferInsufficientStorageNotificationHandler> logger)
    : INotificationHandler<TransferInsufficientStorage>
{
    public async Task Handle(TransferInsufficientStorage notification, CancellationToken cancellationToken)
    {
        logger.LogWarning("Transfer {TransferName} (BatchId: {BatchId}, BatchItemId: {BatchItemId}) has insufficient storage. Pausing batch transfer.", 
            notification.Name, notification.BatchId, notification.BatchItemId);
        // The command is built from BatchId only, so it targets the whole batch rather than the
        // single BatchItemId logged above.
        await sender.Send(new PauseBatchCommand(notification.BatchId, BatchPauseSource.InsufficientStorage), cancellationToken);
    }
}
