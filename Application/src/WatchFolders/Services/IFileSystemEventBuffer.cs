/*
 * Contract for buffering file system events one at a time and flushing them in a cancellable call;
 * the buffer is asynchronously disposable.
 */
using Application.Workers;
using Application.WatchFolders.Notifications.FileSystem;
using Domain.Entities;
using EFCore.BulkExtensions;

namespace Application.WatchFolders.Services;

public interface IFileSystemEventBuffer : IAsyncDisposable
{
    void AddEvent(FileSystemEvent fileSystemEvent);
    Task FlushBufferAsync(CancellationToken cancellationToken);
}
