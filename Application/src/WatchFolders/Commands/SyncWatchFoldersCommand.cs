/*
 * Declares a parameterless mediator request that returns no value.
 */
namespace Application.WatchFolders.Commands;

public record SyncWatchFoldersCommand : IRequest;
