/*
 * Collects completed FileParts in memory and bulk-inserts them when flushed. Adds go into a
 * HashSet under a lock. A flush swaps that set for an empty one, inserts the parts it took through
 * a scoped IApplicationDbContext, and puts them back if the insert throws. Disposal performs a
 * final flush.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class TransferPartManager : ITransferPartManager, IAsyncDisposable
{
    /// <summary>
    /// This field is not readonly because each flush replaces it with a new set.
    /// </summary>
    private HashSet<FilePart> _buffer = [];
    private readonly PeriodicTimer _timer = new(TimeSpan.FromMilliseconds(250));
    private readonly Lock _lock = new();
    /// <summary>
    /// Allows one flush at a time and can be awaited, unlike _lock, which is never held across an
    /// await.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1,1);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TransferPartManager> _logger;
    public TransferPartManager(IServiceScopeFactory scopeFactory, ILogger<TransferPartManager> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }
    public void AddCompletedPart(FilePart part)
    {
        using var _ = _lock.EnterScope();
        _buffer.Add(part);
    }
    public void AddCompletedParts(List<FilePart> parts)
    {
        using var _ = _lock.EnterScope();
        foreach (var p in parts)
            _buffer.Add(p);
    }

    public async Task FlushBufferAsync(CancellationToken cancellationToken)
    {
        await _flushLock.WaitAsync(cancellationToken);
        try
        {
            HashSet<FilePart> parts;
            // Swapping under the lock keeps the database write outside it, so parts added
            // meanwhile land in the new set.
            using (_lock.EnterScope())
            {
                parts = _buffer;
                _buffer = [];
            }
            if (parts.Count > 0)
            {
                _logger.LogDebug("Flushing {CompletedPartCount} completed file parts", parts.Count);
                await using var scope = _scopeFactory.CreateAsyncScope();
                var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
                try
                {
                    await context.BulkInsertEntitiesAsync(parts.ToList(), cancellationToken: cancellationToken);
                }
                catch
                {
                    // Merges the failed parts back with any added since, keeping parts that
                    // FilePart's equality treats as the same only once, then rethrows the error.
                    using (_lock.EnterScope())
                        _buffer.UnionWith(parts);
                    throw;
                }
            }
        }
        finally
        {
            _flushLock.Release();
        }
    }

    /// <summary>
    /// Passes CancellationToken.None so that the final flush is not cancelled.
    /// </summary>
    public async ValueTask DisposeAsync() => await FlushBufferAsync(CancellationToken.None);
}
