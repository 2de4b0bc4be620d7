using MediatR;

namespace Application.Batches.Commands;

/// <summary>
/// Command to retry a batch
/// </summary>
/// <param name="BatchId">The ID of the batch to retry</param>
public record RetryBatchCommand(long BatchId) : IRequest;
