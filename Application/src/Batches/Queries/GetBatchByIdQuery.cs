/*
 * Looks up one batch transfer by id for the signed-in user and returns it as a DTO, throwing a
 * not-found exception when nothing matches. Because the filter checks both the id and the creator,
 * a batch made by another user is reported the same way as a missing one.
 */
using Application.Common.Interfaces;
using Application.Users;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using JetBrains.Annotations;
using Ardalis.GuardClauses;

namespace Application.Batches.Queries;

public record GetBatchByIdQuery(long BatchId) : IRequest<BatchTransferDto>;

[UsedImplicitly]
public class GetBatchByIdQueryHandler : IRequestHandler<GetBatchByIdQuery, BatchTransferDto>
{
    private readonly ICurrentUser _currentUser;
    private readonly IApplicationDbContext _context;
    private readonly IMapper _mapper;

    public GetBatchByIdQueryHandler(ICurrentUser currentUser, IApplicationDbContext context, IMapper mapper)
    {
        _currentUser = currentUser;
        _context = context;
        _mapper = mapper;
    }

    public async Task<BatchTransferDto> Handle(GetBatchByIdQuery request, CancellationToken cancellationToken)
    {
        // ProjectTo builds the DTO mapping into the database query, so only the columns the DTO
        // needs are read.
        var batchTransfer = await _context.BatchTransfers
            .Where(batch => batch.Id == request.BatchId && batch.CreatedById == _currentUser.GetUserId())
            .ProjectTo<BatchTransferDto>(_mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(cancellationToken);

        if (batchTransfer is null)
        {
            throw new NotFoundException(nameof(BatchTransfer), request.BatchId.ToString());
        }

        return batchTransfer;
    }
}
