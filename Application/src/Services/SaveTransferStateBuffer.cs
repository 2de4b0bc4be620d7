/*
 * Buffers transfer items in memory so their state can be written to the database in bulk. Items
 * are held as running until they are removed, and then wait as completed, each tagged with a new
 * version number. SaveTransfersAsync copies both sets under the lock and writes them through a
 * fresh scope's context. It then drops only the completed entries that were not replaced during
 * the write.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Application.Services;

public class SaveTransferStateBuffer(
    IServiceScopeFactory scopeFactory) : ISaveTransferStateBuffer
{
    private readonly Dictionary<long, BatchItem> _runningTransfers = [];
    private readonly Dictionary<long, PendingTransferState> _completedTransfers = [];
    /// <summary>
    /// Rises by one on every removal, so a re-removed item always gets a newer version than any
    /// copy being saved.
    /// </summary>
    private long _nextPendingStateVersion;
    private readonly Lock _lock = new();
    /// <summary>
    /// Lets one save run at a time; the other lock only guards the dictionaries and is not held
    /// across the database write.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public void AddTransfers(List<BatchItem> transfers)
    {
        lock (_lock)
        {
            foreach (var transfer in transfers)
            {
                _runningTransfers[transfer.Id] = transfer;
            }
        }
    }

    public void AddTransfer(BatchItem transfers)
    {
        lock (_lock)
        {
            _runningTransfers[transfers.Id] = transfers;
        }
    }

    public void RemoveTransfers(List<BatchItem> transfers)
    {
        lock (_lock)
        {
            foreach (var transfer in transfers)
            {
                _runningTransfers.Remove(transfer.Id);
                // Re-removing an item overwrites its pending entry with a newer version.
                _completedTransfers[transfer.Id] = new PendingTransferState(transfer, ++_nextPendingStateVersion);
            }
        }
    }

    public void RemoveTransfer(BatchItem transfer)
    {
        lock (_lock)
        {
            _runningTransfers.Remove(transfer.Id);
            _completedTransfers[transfer.Id] = new PendingTransferState(transfer, ++_nextPendingStateVersion);
        }
    }

    public List<long> GetPendingSaveTransferIds()
    {
        lock (_lock)
        {
            return _completedTransfers.Keys.ToList();
        }
    }

    public async Task SaveTransfersAsync(CancellationToken cancellationToken)
    {
        await _saveGate.WaitAsync(cancellationToken);

        try
        {
            List<PendingTransferState> completedTransfersToSave;
            List<BatchItem> runningTransfersToSave;
            lock (_lock)
            {
                runningTransfersToSave = _runningTransfers.Values.ToList();
                completedTransfersToSave = _completedTransfers.Values.ToList();
            }

            await using var scope = scopeFactory.CreateAsyncScope();

            var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

            if (runningTransfersToSave.Count > 0 || completedTransfersToSave.Count > 0)
            {
                // Running items are written on every save but stay buffered; if the write throws,
                // completed entries also stay for the next save.
                var transfers = runningTransfersToSave.Concat(completedTransfersToSave.Select(state => state.Transfer))
                    .ToList();
                await context.BulkUpdateEntitiesAsync(transfers, cancellationToken: cancellationToken);

                lock (_lock)
                {
                    foreach (var completedTransfer in completedTransfersToSave)
                    {
                        // Example: item 7 is copied at version 3, then removed again as version 4
                        // during the write; 4 is not 3, so it is kept.
                        if (_completedTransfers.TryGetValue(completedTransfer.Transfer.Id, out var currentState) &&
                            currentState.Version == completedTransfer.Version)
                        {
                            _completedTransfers.Remove(completedTransfer.Transfer.Id);
                        }
                    }
                }
            }

        }
        finally
        {
            _saveGate.Release();
        }
    }

    private sealed record PendingTransferState(BatchItem Transfer, long Version);
}
