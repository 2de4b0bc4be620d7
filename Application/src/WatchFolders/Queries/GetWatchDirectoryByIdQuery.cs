/*
 * Declares a request that looks up one watch directory by id and returns a ContentItemDto.
 */
namespace Application.WatchFolders.Queries;

public record GetWatchDirectoryByIdQuery(long WatchDirectoryId) : IRequest<ContentItemDto>;
