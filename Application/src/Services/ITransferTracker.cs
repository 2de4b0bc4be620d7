/*
 * Contract for tracking running batches and their active transfers. Batches are tracked and
 * untracked by id and read back through RunningBatches, or through GetRunningBatch, which may
 * return null. RegisterActiveTransfer returns a lease for one item, and TrimActiveTransfersAsync
 * takes a direction, a maximum count and a timeout. Pause and cancel apply to one batch, a list of
 * batch ids, or all batches.
 */
using Domain.Entities;
using Domain.Enums;

namespace Application.Services;

public interface ITransferTracker
{
    IReadOnlyDictionary<long, BatchTransfer> RunningBatches { get; }

    void TrackBatch(BatchTransfer batch);

    void UntrackBatch(long batchId);

    BatchTransfer? GetRunningBatch(long batchId);

    ActiveTransferLease RegisterActiveTransfer(
        long itemId,
        long batchId,
        TransferDirection direction
    );

    Task<TransferTrimResult> TrimActiveTransfersAsync(
        TransferDirection direction,
        int maxActiveTransfers,
        TimeSpan timeout,
        CancellationToken cancellationToken
    );

    Task PauseBatchAsync(long batchId, CancellationToken cancellationToken);
    Task PauseBatchesAsync(List<long> batchIds, CancellationToken cancellationToken);
    Task CancelBatchAsync(long batchId, CancellationToken cancellationToken);
    Task CancelBatchesAsync(List<long> batchIds, CancellationToken cancellationToken);
    Task CancelAllBatchesAsync(CancellationToken cancellationToken);
    Task PauseAllBatchesAsync(CancellationToken cancellationToken);
    void ResumeBatch(BatchTransfer batch);
}
