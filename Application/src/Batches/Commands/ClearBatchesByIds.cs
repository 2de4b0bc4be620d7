using Application.Common.Interfaces;
using Application.Users;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

/// <summary>
/// Deletes only the listed batches that the current user owns; other ids are ignored.
/// </summary>
public record ClearBatchesByIdsCommand(List<long> BatchIds) : IRequest;

public class ClearBatchesByIdsCommandHandler(
    IApplicationDbContext context,
    ISender sender,
    ICurrentUser currentUser,
    ILogger<ClearBatchesByIdsCommandHandler> logger) : IRequestHandler<ClearBatchesByIdsCommand>
{
    public async Task Handle(ClearBatchesByIdsCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();
        logger.LogInformation("Clearing {Count} batches for user {UserId}", request.BatchIds.Count, userId);

        // Cancel active batches first, one at a time: the cancels share this request's DbContext,
        // and all must finish before the delete so no tracked batch loses its row first.
        foreach (var batchId in request.BatchIds)
        {
            await sender.Send(new CancelBatchCommand(batchId, false), cancellationToken);
        }

        // Bulk delete
        var count = await context.BatchTransfers
            .Where(b => b.CreatedById == userId && request.BatchIds.Contains(b.Id))
            .ExecuteDeleteAsync(cancellationToken);
    }
}
