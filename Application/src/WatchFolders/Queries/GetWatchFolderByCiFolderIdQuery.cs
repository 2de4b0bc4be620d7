/*
 * Request for the current user's watch folder that holds a given CiFolderId.
 */
using MediatR;

namespace Application.WatchFolders.Queries;

public record GetWatchFolderByCiFolderIdQuery(string CiFolderId) : IRequest<WatchFolderDto>;
