using Application.Common.Interfaces;
using Application.Users;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

/// <summary>
/// Clears batches whose verification is Completed or NotFound, or whose transfer is Cancelled.
/// </summary>
public record ClearCompletedBatchesCommand() : IRequest;

public class ClearCompletedBatchesCommandHandler(
    IApplicationDbContext context,
    ISender sender,
    ICurrentUser currentUser,
    ILogger<ClearCompletedBatchesCommandHandler> logger) : IRequestHandler<ClearCompletedBatchesCommand>
{
    /// <summary>
    /// Runs cancel on every selected batch, not only active ones, so each batch has cancel applied
    /// before its row is deleted.
    /// </summary>
    public async Task Handle(ClearCompletedBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();
        logger.LogInformation("Clearing completed batches for user {UserId}", userId);

        // Get batch IDs that are completed/cancelled
        var completedBatchIds = await context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == userId
                && (b.VerificationStatus == VerificationStatus.Verified
                    || b.VerificationStatus == VerificationStatus.Failed
                    || b.TransferStatus == BatchTransferStatus.Canceled))
            .Select(b => b.Id)
            .ToListAsync(cancellationToken);

        // Cancel any that are still "active" first, one at a time on this request's DbContext.
        // The delete reuses the ids read above, so a batch that enters one of these states after
        // the read stays.
        foreach (var batchId in completedBatchIds)
        {
            await sender.Send(new CancelBatchCommand(batchId, false), cancellationToken);
        }

        // Bulk delete
        var count = await context.BatchTransfers
            .Where(b => b.CreatedById == userId && completedBatchIds.Contains(b.Id))
            .ExecuteDeleteAsync(cancellationToken);
    }
}
