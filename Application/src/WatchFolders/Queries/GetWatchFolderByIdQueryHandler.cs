/*
 * Answers a MediatR query for one watch folder. It reads the folder and its root directory without
 * change tracking, keeps only folders the current user created, and maps the result to a
 * WatchFolderDto.
 */
using Application.Common.Interfaces;
using Application.Users;
using Ardalis.GuardClauses;
using AutoMapper;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class GetWatchFolderByIdQueryHandler
    : IRequestHandler<GetWatchFolderByIdQuery, WatchFolderDto>
{
    private readonly IApplicationDbContext context;
    private readonly ICurrentUser currentUser;
    private readonly IMapper mapper;

    public GetWatchFolderByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUser currentUser,
        IMapper mapper)
    {
        this.context = context;
        this.currentUser = currentUser;
        this.mapper = mapper;
    }

    public async Task<WatchFolderDto> Handle(GetWatchFolderByIdQuery request, CancellationToken cancellationToken)
    {
        // Because the filter also checks CreatedById, another user's folder returns null, just as
        // an id that does not exist would.
        var entity = await context.WatchFolders
            .AsNoTracking()
            .Include(wf => wf.RootDirectory)
            .Where(wf => wf.Id == request.WatchFolderId && wf.CreatedById == currentUser.GetUserId())
            .FirstOrDefaultAsync(cancellationToken);

        // Throws NotFoundException when the entity is null, so the mapper never receives a missing
        // folder.
        Guard.Against.NotFound(request.WatchFolderId, entity);
        return mapper.Map<WatchFolderDto>(entity);
    }
}
