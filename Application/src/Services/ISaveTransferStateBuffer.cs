/*
 * Contract for a buffer of batch items whose state is to be saved. Items are added or removed
 * singly or as lists, their ids can be read as pending, and SaveTransfersAsync saves them.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using Domain.Entities;
using EFCore.BulkExtensions;

namespace Application.Services;

public interface ISaveTransferStateBuffer
{
    void AddTransfers(List<BatchItem> transfers);

    void AddTransfer(BatchItem transfers);

    void RemoveTransfers(List<BatchItem> transfers);

    void RemoveTransfer(BatchItem transfer);

    List<long> GetPendingSaveTransferIds();

    Task SaveTransfersAsync(CancellationToken cancellationToken);
}
