/*
 * Looks up one watch directory by its id and returns it mapped to a ContentItemDto. The parent
 * WatchFolder is joined so that only directories whose folder was created by the current user can
 * match. A missing id and another user's directory both end in the same NotFoundException.
 */
using Application.Common.Interfaces;
using Application.Users;
using AutoMapper;
using Domain.Entities;
using Ardalis.GuardClauses;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class GetWatchDirectoryByIdQueryHandler
        (IApplicationDbContext context, IMapper mapper, ICurrentUser currentUser) : IRequestHandler<GetWatchDirectoryByIdQuery, ContentItemDto>
{
    private readonly IApplicationDbContext  _context = context;
    private readonly IMapper                _mapper  = mapper;
    private readonly ICurrentUser           _currentUser = currentUser;

    public async Task<ContentItemDto> Handle(GetWatchDirectoryByIdQuery request, CancellationToken cancellationToken)
    {
        // AsNoTracking suits this read-only lookup, because the entity is only mapped and never
        // saved.
        var WatchDirectoryEntity = await _context.WatchDirectories
            .AsNoTracking()
            .Include(wd => wd.WatchFolder)
            .Where(wd => wd.Id == request.WatchDirectoryId
                        && wd.WatchFolder.CreatedById == _currentUser.GetUserId())
            .FirstOrDefaultAsync(cancellationToken) 
            ?? throw new NotFoundException(request.WatchDirectoryId.ToString(), nameof(WatchDirectory));

        return _mapper.Map<ContentItemDto>(WatchDirectoryEntity);
    }
}
