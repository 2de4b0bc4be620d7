/*
 * Request record carrying the CI event for trashing an asset.
 */
using Domain.Entities;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessTrashAssetCiEventsCommand(CiEvent TrashAssetEvent) : IRequest;
