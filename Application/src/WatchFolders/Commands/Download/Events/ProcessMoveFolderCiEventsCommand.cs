/*
 * Carries a folder-move event, unchanged, to its handler as a request.
 */
using Domain.Entities;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessMoveFolderCiEventsCommand(CiEvent MoveFolderEvent) : IRequest;
