/*
 * A MediatR query that takes a folder id and returns its total, failed, active and completed
 * counts.
 */
using MediatR;

namespace Application.WatchFolders.Queries;

public record WatchFolderContentCountsDto(int Total, int Failed, int Active, int Completed);

public record GetWatchFolderContentCountsQuery(long FolderId) : IRequest<WatchFolderContentCountsDto>;
