/*
 * Declares a MediatR request that carries a single CiEvent for folder creation.
 */
using Domain.Entities;
using MediatR;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessCreateFolderCiEventsCommand(CiEvent CreateFolderEvent) : IRequest;
