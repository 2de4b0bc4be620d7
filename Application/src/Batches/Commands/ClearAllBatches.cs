/*
 * Removes every batch row of the current user, whatever its state. Active batches are first
 * cancelled through the mediator, which also covers the tracker and buffer. A single bulk delete
 * then removes all of the user's batches, including finished ones.
 */
using Application.Common.Interfaces;
using Application.Users;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

public record ClearAllBatchesCommand() : IRequest;

public class ClearAllBatchesCommandHandler(
    IApplicationDbContext context,
    ISender sender,
    ICurrentUser currentUser,
    ILogger<ClearAllBatchesCommandHandler> logger) : IRequestHandler<ClearAllBatchesCommand>
{
    public async Task Handle(ClearAllBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();
        logger.LogInformation("Clearing all batches for user {UserId}", userId);

        // Cancel all active batches
        await sender.Send(new CancelAllBatchesCommand(), cancellationToken);

        // Bulk delete all batches
        var count = await context.BatchTransfers
            .Where(b => b.CreatedById == userId)
            .ExecuteDeleteAsync(cancellationToken);
    }
}
