/*
 * Looks up watch directories whose linked folder id is in the request list and returns each
 * match's parent watch folder as a DTO. AutoMapper builds the DTO projection inside the database
 * query. The query runs without change tracking because it only reads.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Queries;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

/// <summary>
/// Returns the watch folders whose directories carry any of the given linked folder ids; an empty
/// list matches nothing.
/// </summary>
public record GetWatchFoldersByCiFolderIdsQuery(List<string> CiFolderIds) : IRequest<List<WatchFolderDto>>;

public class GetWatchFoldersByCiFolderIdsQueryHandler : IRequestHandler<GetWatchFoldersByCiFolderIdsQuery, List<WatchFolderDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IMapper _mapper;

    public GetWatchFoldersByCiFolderIdsQueryHandler(IApplicationDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }

    public async Task<List<WatchFolderDto>> Handle(GetWatchFoldersByCiFolderIdsQuery request, CancellationToken cancellationToken)
    {
        // Directories with a null id are skipped. An empty id list matches nothing. No
        // de-duplication is applied, so a folder with two matching directories appears twice in
        // the result.
        return await _context.WatchDirectories
            .AsNoTracking()
            .Include(wd => wd.WatchFolder)
            .ThenInclude(wf => wf.RootDirectory)
            .Where(wd => wd.CiFolderId != null && request.CiFolderIds.Contains(wd.CiFolderId))
            .Select(wd => wd.WatchFolder)
            .ProjectTo<WatchFolderDto>(_mapper.ConfigurationProvider)
            .ToListAsync(cancellationToken);
    }
}
