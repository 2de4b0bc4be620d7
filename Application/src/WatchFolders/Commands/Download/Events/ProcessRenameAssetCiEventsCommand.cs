/*
 * Carries a rename-asset event, unchanged, to its handler as a request.
 */
using Domain.Entities;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessRenameAssetCiEventsCommand(CiEvent RenameAssetEvent) : IRequest;
