/*
 * Finds the current user's watch directory with a given CiFolderId and returns its parent watch
 * folder, with the folder's root directory loaded, as a WatchFolderDto. Directories in other
 * users' folders are filtered out in the database query. When nothing matches, the handler returns
 * null instead of throwing, unlike the lookup of a directory by id.
 */
using Application.Common.Interfaces;
using Application.Users;
using AutoMapper;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class GetWatchFolderByCiFolderIdQueryHandler
        (IApplicationDbContext context, ICurrentUser user, IMapper mapper) : IRequestHandler<GetWatchFolderByCiFolderIdQuery, WatchFolderDto>
{
    private readonly IApplicationDbContext  _context = context;
    private readonly ICurrentUser           _currentUser = user;
    private readonly IMapper                _mapper = mapper;

    public async Task<WatchFolderDto> Handle(GetWatchFolderByCiFolderIdQuery request, CancellationToken cancellationToken)
    {
        WatchDirectory? WatchDirectoryEntity = await _context.WatchDirectories
            .AsNoTracking()
            .Include(wd => wd.WatchFolder)
                .ThenInclude(wf => wf.RootDirectory)
            .Where(wd => wd.CiFolderId == request.CiFolderId
                        && wd.WatchFolder.CreatedById == _currentUser.GetUserId())
            .FirstOrDefaultAsync(cancellationToken);

        if (WatchDirectoryEntity == null) return null;
        
        // Only the parent folder is mapped; the matched directory just serves to reach it.
        return _mapper.Map<WatchFolderDto>(WatchDirectoryEntity.WatchFolder);
    }
}
