/*
 * Returns one batch transfer belonging to the current user. The row is projected straight into
 * BatchTransferDto by the database query. If the batch is running, Speed is replaced with the
 * tracker's live value. The number of in-progress asset items is then counted in a second query. A
 * missing batch throws NotFoundException before the tracker or the count is reached.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using Domain.Enums;
using Ardalis.GuardClauses;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Batches.Queries;

public class GetBatchTransferByIdQueryHandler : IRequestHandler<GetBatchTransferByIdQuery, BatchTransferDto>
{
    private readonly ICurrentUser currentUser;
    private readonly IApplicationDbContext context;
    private readonly IMapper mapper;
    private readonly ITransferTracker transferTracker;

    public GetBatchTransferByIdQueryHandler(ICurrentUser currentUser, IApplicationDbContext context, IMapper mapper, ITransferTracker transferTracker)
    {
        this.currentUser = currentUser;
        this.context = context;
        this.mapper = mapper;
        this.transferTracker = transferTracker;
    }

    public async Task<BatchTransferDto> Handle(GetBatchTransferByIdQuery request, CancellationToken cancellationToken)
    {
        // The CreatedById filter makes another user's batch indistinguishable from a nonexistent
        // one, and both produce NotFoundException.
        var transfer = await context.BatchTransfers
            .Where(batch => batch.Id == request.BatchId && batch.CreatedById == currentUser.GetUserId())
            .ProjectTo<BatchTransferDto>(mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(cancellationToken);

        if (transfer == null)
        {
            throw new NotFoundException(nameof(BatchTransfer), request.BatchId.ToString());
        }

        // The tracker returns a batch only while it is running. Otherwise Speed keeps its
        // projected value.
        var activeBatch = transferTracker.GetRunningBatch(transfer.Id);

        if (activeBatch is not null)
        {
            transfer.Speed = activeBatch.Speed;
        }

        await MapTransferStatsAsync(transfer);

        return transfer;
    }

    /// <summary>
    /// Overwrites RunningTransfersCount, which the mapping ignores. Only items whose type is Asset
    /// and whose status is InProgress are counted. It runs as a separate COUNT query.
    /// </summary>
    private async Task MapTransferStatsAsync(BatchTransferDto batch)
    {
        var batchId = batch.Id;

        batch.RunningTransfersCount = await context.BatchItems
           .Where(item => item.BatchId == batchId
                  && item.Type == BatchItemType.Asset
                  && item.TransferStatus == TransferStatus.InProgress)
           .CountAsync();
    }
}
