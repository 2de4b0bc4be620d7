/*
 * Request record carrying the CI event for trashing a folder.
 */
using Domain.Entities;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessTrashFolderCiEventsCommand(CiEvent TrashFolderEvent) : IRequest;
