/*
 * Contract for buffering watch audit entries and flushing them; the buffer is asynchronously
 * disposable.
 */
using Domain.Entities;
using EFCore.BulkExtensions;

namespace Application.WatchFolders.Services;

public interface IWatchAuditEntryBuffer : IAsyncDisposable
{
    void AddEntry(WatchAuditEntry entry);
    Task FlushBufferAsync(CancellationToken cancellationToken);
}
