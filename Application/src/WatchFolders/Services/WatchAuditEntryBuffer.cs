using Microsoft.Extensions.Hosting;

namespace Application.WatchFolders.Services;

/// <summary>
/// Buffers audit entries in memory and writes them to the database in batches on a one-second
/// timer, so callers never wait on a database write.
/// </summary>
public class WatchAuditEntryBuffer : IWatchAuditEntryBuffer, IAsyncDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<WatchAuditEntryBuffer> _logger;
    private const int BatchSize = 500;

    // Using a HashSet so an identical entry is only stored once per flush
    private HashSet<WatchAuditEntry> _buffer = [];
    /// <summary>
    /// Guards only the swap and add on _buffer; the flush itself runs outside the lock, so new
    /// entries land in the fresh set while the old one is written.
    /// </summary>
    private readonly Lock _lock = new();

    private readonly PeriodicTimer _timer = new(TimeSpan.FromSeconds(1));

    public WatchAuditEntryBuffer(
        IServiceScopeFactory scopeFactory,
        ILogger<WatchAuditEntryBuffer> logger,
        IHostApplicationLifetime lifetime)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        // The last entries are written once the host has stopped, while its services still live.
        lifetime.ApplicationStopped.Register(() => FlushBufferAsync(CancellationToken.None).GetAwaiter().GetResult());

        // Start a background task that will periodically flush the buffer
        // This task will run for the lifetime of the service
        _ = Task.Run(async () =>
        {
            try
            {
                // Passing no cancellation token means background work won't die on request abort
                while (await _timer.WaitForNextTickAsync())
                {
                    // A failed flush is logged and the loop goes on to the next tick.
                    try
                    {
                        await FlushBufferAsync(CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogError(ex, "Error in WatchAuditEntryBuffer timer loop");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Graceful loop termination
                try
                {
                    // Disposing the timer makes WaitForNextTickAsync return false rather than
                    // throw, so this path runs only if the wait is cancelled some other way.
                    await FlushBufferAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while flushing remaining watch audit entries after timer cancellation");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in WatchAuditEntryBuffer timer loop");
            }
        });
    }

    public void AddEntry(WatchAuditEntry entry)
    {
        lock (_lock)
        {
            _buffer.Add(entry);
        }
    }

    public async Task FlushBufferAsync(CancellationToken cancellationToken)
    {
        HashSet<WatchAuditEntry> bufferToFlush;

        lock (_lock)
        {
            // The set is swapped rather than copied, so entries added during the flush go to the
            // new set and are never lost or written twice.
            bufferToFlush = _buffer;
            _buffer = [];
        }

        if (bufferToFlush.Count <= 0) return;

        var writtenEntries = new List<WatchAuditEntry>();
        try
        {
            _logger.LogInformation("Flushing {Count} watch audit entries to the database", bufferToFlush.Count);

            // When a background timer fires, DI context is empty. We resolve the scope ourselves.
            await using var scope = _scopeFactory.CreateAsyncScope();
            // The buffer outlives any request, so a database context from its own scope is needed;
            // the scope and context are disposed when the flush ends.
            var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

            // Batch operations to minimize database round trips.
            // Reads and inserts are batched, so the number of round trips depends only on the batch size.
            var entities = new List<Domain.Entities.WatchAuditEntry>();

            // 1. Fetch all existing WatchFolder IDs referenced in this buffer up-front in ONE query to filter out deleted folders O(1) RTTs (DB roundtrips)
            //    This prevents FK constraint failures on async insert without an N+1 query problem.
            var watchFolderIdsInBuffer = bufferToFlush.Select(e => e.WatchFolderId);
            var existingWatchFolderIds = await dbContext.WatchFolders
                .Where(wf => watchFolderIdsInBuffer.Contains(wf.Id))
                .Select(wf => wf.Id)
                .ToHashSetAsync(cancellationToken);

            // 2. Collect entities for valid folders
            var watchFolderIdsToUpdateLastActivity = new List<long>();

            foreach (var entry in bufferToFlush.Where(e => existingWatchFolderIds.Contains(e.WatchFolderId)))
            {
                // Each entry keeps the user it was recorded for. Every entry in one flush gets nearly
                // the same timestamp, the time of the flush rather than the time the activity was seen.
                entry.CreatedOn = DateTime.UtcNow;

                entry.WatchFolderId = entry.WatchFolderId;

                entities.Add(entry);

                // Track which folders had actual activity that should reset the inactivity timer
                if (entry.RepresentsActivity())
                {
                    // May hold the same folder id many times; Contains in the update below treats
                    // duplicates as one.
                    watchFolderIdsToUpdateLastActivity.Add(entry.WatchFolderId);
                }
            }

            // 3. Bulk insert them in chunks to avoid maximum parameter limits errors
            // 500 is a safe batch size limits for most DB providers
            // Since constructing a change tracker graph can be needlessly heavy, BulkInsertEntitiesAsync is much more
            // suitable for internal app state-data

            foreach (var chunk in entities.Chunk(BatchSize))
            {
                // Each chunk of 500 is written separately, so if a later chunk fails the earlier
                // chunks stay inserted.
                await dbContext.BulkInsertEntitiesAsync(chunk.ToList(), cancellationToken: cancellationToken);
                writtenEntries.AddRange(chunk);
            }
            // 4. Update LastActivityOn for all affected folders in ONE query
            await dbContext.WatchFolders
                .Where(wf => watchFolderIdsToUpdateLastActivity.Contains(wf.Id))
                .ExecuteUpdateAsync(updates => updates.SetProperty(wf => wf.LastActivityOn, DateTime.UtcNow),
                    cancellationToken);
        }
        catch
        {
            // Entries not yet written go back into the buffer, so the next flush writes them.
            lock (_lock)
            {
                _buffer.UnionWith(bufferToFlush.Except(writtenEntries));
            }
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        _timer.Dispose();
        return ValueTask.CompletedTask;
    }
}
