/*
 * Request for a single watch folder, looked up by its numeric id.
 */
using MediatR;

namespace Application.WatchFolders.Queries;

public record GetWatchFolderByIdQuery(long WatchFolderId) : IRequest<WatchFolderDto>;
