/*
 * Request record carrying the CI event for a folder rename.
 */
using Domain.Entities;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessRenameFolderCiEventsCommand(CiEvent RenameFolderEvent) : IRequest;
