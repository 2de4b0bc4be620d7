/*
 * Declares a MediatR request that carries no data and returns no result.
 */
using MediatR;

namespace Application.WatchFolders.Commands.Upload.Events;

public record ProcessLocalFsEventsCommand : IRequest;
