/*
 * Defines a request that carries one move-asset CI event and has no reply value.
 */
namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessMoveAssetCiEventsCommand(CiEvent MoveAssetEvent) : IRequest;
