/*
 * Defines the request that carries a copy-asset CI event for handling.
 */
using Application.WatchFolders.Queries;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessCopyAssetCiEventsCommand(CiEvent CopyAssetEvent) : IRequest;
