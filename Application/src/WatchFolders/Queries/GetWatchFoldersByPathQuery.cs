/*
 * Finds the current user's watch folders whose path equals the requested path, contains it, or
 * lies inside it. The folders are loaded with their root directory and then mapped to DTOs in
 * memory.
 */
using Application.Common.Interfaces;
using Application.Users;
using Application.WatchFolders.Queries;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public record GetWatchFoldersByPathQuery(string Path) : IRequest<List<WatchFolderDto>>;

public class GetWatchFoldersByPathQueryHandler : IRequestHandler<GetWatchFoldersByPathQuery, List<WatchFolderDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IMapper _mapper;
    private readonly ICurrentUser _currentUser;

    public GetWatchFoldersByPathQueryHandler(IApplicationDbContext context, IMapper mapper, ICurrentUser currentUser)
    {
        _context = context;
        _mapper = mapper;
        _currentUser = currentUser;
    }

    public async Task<List<WatchFolderDto>> Handle(GetWatchFoldersByPathQuery request,
        CancellationToken cancellationToken)
    {
        // Only folders created by the signed-in user are considered, regardless of path.
        var separator = System.IO.Path.DirectorySeparatorChar.ToString();
        // Both directions of containment are tested, and each requires a separator boundary so
        // that sibling prefixes are rejected. With '/' as the separator, a request for "/data/a"
        // matches the folders "/data", "/data/a" and "/data/a/x". It rejects "/data/ab", because
        // "/data/ab" is not followed by "/" after "/data/a" and "/data/a" does not end with one.
        var watchDirectories = await _context.WatchFolders.AsNoTracking().Include(wf => wf.RootDirectory)
            .Where(wf => wf.CreatedById == _currentUser.GetUserId() &&
                       (request.Path == wf.Path ||
                        (request.Path.StartsWith(wf.Path) && (wf.Path.EndsWith(separator) || request.Path.StartsWith(wf.Path + separator))) ||
                        (wf.Path.StartsWith(request.Path) && (request.Path.EndsWith(separator) || wf.Path.StartsWith(request.Path + separator)))))
            .ToListAsync(cancellationToken);

        // Mapping runs in memory on the loaded entities, so the included root directory is
        // available to the mapper.
        return _mapper.Map<List<WatchFolderDto>>(watchDirectories);
    }
}
