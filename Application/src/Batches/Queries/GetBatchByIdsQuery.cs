/*
 * Fetches several batch transfers at once for the signed-in user. It returns only those whose id
 * is in the given list and whose creator is that user. Ids that do not exist or belong to someone
 * else are left out without any error.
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

public record GetBatchByIdsQuery(List<long> BatchIds) : IRequest<IEnumerable<BatchTransferDto>>;

[UsedImplicitly]
public class GetBatchByIdsQueryHandler : IRequestHandler<GetBatchByIdsQuery, IEnumerable<BatchTransferDto>>
{
    private readonly ICurrentUser _currentUser;
    private readonly IApplicationDbContext _context;
    private readonly IMapper _mapper;

    public GetBatchByIdsQueryHandler(ICurrentUser currentUser, IApplicationDbContext context, IMapper mapper)
    {
        _currentUser = currentUser;
        _context = context;
        _mapper = mapper;
    }

    public async Task<IEnumerable<BatchTransferDto>> Handle(GetBatchByIdsQuery request, CancellationToken cancellationToken)
    {
        // A null or empty id list throws here, before any query is built.
        Guard.Against.NullOrEmpty(request.BatchIds, nameof(request.BatchIds));

        return await _context.BatchTransfers
            .Where(batch => request.BatchIds.Contains(batch.Id) && batch.CreatedById == _currentUser.GetUserId())
            .ProjectTo<BatchTransferDto>(_mapper.ConfigurationProvider)
            .ToListAsync(cancellationToken);
    }
}
