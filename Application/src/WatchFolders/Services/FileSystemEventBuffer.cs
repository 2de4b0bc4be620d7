/*
 * Collects watcher events in memory and writes them to the database as pending LocalFsEvent rows.
 * AddEvent and FlushBufferAsync share one HashSet guarded by a lock, and a flush swaps in a fresh
 * set so adders never wait on database work. A background loop flushes once per second, the host's
 * stop hook flushes what remains, and DisposeAsync ends the loop by disposing the timer. Each
 * flush opens its own service scope, drops events whose watch folder no longer exists, converts
 * the rest and bulk-inserts them in chunks.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Notifications.FileSystem;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Services;

/// <summary>
/// Buffers file system events and periodically flushes them to the database in one go.
/// This avoids keeping the DbContext open for the duration of the application.
/// </summary>
public class FileSystemEventBuffer : IFileSystemEventBuffer, IAsyncDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentUser _user;
    private readonly ILogger<FileSystemEventBuffer> _logger;
    /// <summary>
    /// Largest number of rows passed to one bulk insert, so 1,203 events go in as 500, 500 and 203.
    /// </summary>
    private const int BatchSize = 500;

    /// <summary>
    /// Not readonly because FlushBufferAsync replaces it; events equal under FileSystemEvent's
    /// equality are kept once.
    /// </summary>
    private HashSet<FileSystemEvent> _buffer = [];
    private readonly Lock _lock = new();

    /// <summary>
    /// Drives the flush loop; disposing it makes WaitForNextTickAsync return false, which ends the
    /// loop.
    /// </summary>
    private readonly PeriodicTimer _timer = new(TimeSpan.FromSeconds(1));
    
    public FileSystemEventBuffer(IServiceScopeFactory scopeFactory, ICurrentUser user, ILogger<FileSystemEventBuffer> logger, IHostApplicationLifetime lifetime)
    {
        _scopeFactory = scopeFactory;
        _user = user;
        _logger = logger;
        // The last events are written once the host has stopped, while its services still live.
        lifetime.ApplicationStopped.Register(() => FlushBufferAsync(CancellationToken.None).GetAwaiter().GetResult());
        
        // Started without awaiting, so the constructor returns at once; one flush runs per tick,
        // and the next wait begins only after that flush finishes.
        _ = Task.Run(async () =>
        {
            try
            {
                while (await _timer.WaitForNextTickAsync())
                {
                    // A failed flush is logged and the loop goes on to the next tick.
                    try
                    {
                        await FlushBufferAsync(CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogError(ex, "Error in FileSystemEventBuffer timer loop");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                try
                {
                    await FlushBufferAsync(CancellationToken.None);
                }
                catch (Exception flushEx)
                {
                    _logger.LogError(flushEx, "Error while flushing remaining file system events after timer cancellation");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in FileSystemEventBuffer timer loop");
            }
        });
    }

    public void AddEvent(FileSystemEvent fileSystemEvent)
    {
        using (_lock.EnterScope())
        {
            _buffer.Add(fileSystemEvent);
        }
    }

    /// <summary>
    /// The swap under the lock hands the old set to this call alone, so concurrent AddEvent calls
    /// fill the new set; events taken out are not put back if a later step throws.
    /// </summary>
    public async Task FlushBufferAsync(CancellationToken cancellationToken)
    {
        HashSet<FileSystemEvent> bufferToFlush;

        using (_lock.EnterScope())
        {
            bufferToFlush = _buffer;
            _buffer = [];
        }

        // An empty buffer returns before any scope or query is created.
        if (bufferToFlush.Count <= 0) return;
        _logger.LogInformation("Flushing {Count} file system events to the database", bufferToFlush.Count);
        
        // Each flush resolves its context from a new scope, which is disposed when the method
        // returns.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

        var utcNow = DateTime.UtcNow;
        
        // One query finds which referenced watch folders still exist, and events pointing at
        // removed folders are dropped below.
        var watchFolderIds = bufferToFlush.Select(e => e.WatchFolderId).ToHashSet();
        var existingWatchFolderIds = await dbContext.WatchFolders
            .Where(wf => watchFolderIds.Contains(wf.Id))
            .Select(wf => wf.Id)
            .ToHashSetAsync(cancellationToken);

        // CreatedOn and OccurredOn come from the event's own time and CapturedOn from the flush
        // time, so all rows of one flush share CapturedOn; each row gets a fresh correlation id.
        var list = (from e in bufferToFlush
                where existingWatchFolderIds.Contains(e.WatchFolderId!.Value)
                select new LocalFsEvent
                {
                    ResourcePath = e.ResourcePath,
                    PreviousResourcePath = e.PreviousResourcePath,
                    IsDirectory = e is LocalFolderCreated or LocalFolderDeleted or LocalFolderChanged or LocalFolderRenamed or LocalFolderMoved,
                    Kind = ResolveFsEventKind(e),
                    CreatedById = _user.GetUserId()!.Value,
                    CreatedOn = e.TimeStamp,
                    OccurredOn = e.TimeStamp,
                    CapturedOn = utcNow,
                    ProcessStatus = LocalFsEventProcessStatus.Pending,
                    CorrelationId = Guid.NewGuid().ToString(),
                    WatchFolderId = e.WatchFolderId!.Value
                }).ToList();

        foreach (var wfEvents in list.Chunk(BatchSize))
        {
            await dbContext.BulkInsertEntitiesAsync(wfEvents.ToList(), cancellationToken: cancellationToken);
        }
    }
    
    /// <summary>
    /// Maps each file and folder event class pair to one kind; any other FileSystemEvent subtype is
    /// logged and stored as Unknown.
    /// </summary>
    private LocalFsEventType ResolveFsEventKind(FileSystemEvent e)
    {
        return e switch
        {
            LocalFileCreated or LocalFolderCreated => LocalFsEventType.Created,
            LocalFileDeleted or LocalFolderDeleted => LocalFsEventType.Deleted,
            LocalFileChanged or LocalFolderChanged => LocalFsEventType.Modified,
            LocalFileRenamed or LocalFolderRenamed => LocalFsEventType.Renamed,
            LocalFileMoved or LocalFolderMoved => LocalFsEventType.Moved,
            _ => UnknownEventType(e)
        };
    }

    private LocalFsEventType UnknownEventType(FileSystemEvent e)
    {
        _logger.LogWarning("Unknown file system event type: {EventType}, defaulting to Unknown", e.GetType().Name);
        return LocalFsEventType.Unknown;
    }

    /// <summary>
    /// Stops the loop; the final flush ran when the host stopped, and events added after it are
    /// not written.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _timer.Dispose();
        return ValueTask.CompletedTask;
    }
}
