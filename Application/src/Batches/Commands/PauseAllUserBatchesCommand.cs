/*
 * Declares a MediatR request that carries no data and returns no result.
 */
using MediatR;

namespace Application.Batches.Commands;

public record PauseAllUserBatchesCommand : IRequest;
