/*
 * Watches one folder tree with a FileSystemWatcher and turns its raw callbacks into typed file and
 * folder events, published through MediatR with the watch folder's id. Each callback hands the
 * event to one async handler that filters hidden and temporary names, drops repeats of the same
 * change on the same path within 100 ms, and picks the event class by change type and by whether
 * the path is a directory. A deletion waits up to one second for a creation with the same file
 * name. The creation callback offers each new item to that waiter first through a private event,
 * and a claimed creation is published only as part of a move.
 */
using System.Collections.Concurrent;
using Application.WatchFolders.Notifications.FileSystem;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Services;

public class SingleFolderWatcher : IDisposable
{
    private readonly long _watchFolderId;
    private readonly FileSystemWatcher _watcher;
    private readonly ILogger<SingleFolderWatcher> _logger;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Holds the last handled time and change type per full path; only handled events update it, so
    /// the 100 ms window counts from the last event that got through.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime, WatcherChangeTypes)> _eventTracker = new();
    /// <summary>
    /// Two Changed events on a.txt at 0 and 40 ms yield one publication; a third at 150 ms is
    /// handled because 150 minus 0 exceeds 100.
    /// </summary>
    private readonly TimeSpan _deduplicationThreshold = TimeSpan.FromMilliseconds(100);

    public SingleFolderWatcher(string folderPath, long watchFolderId, IServiceScopeFactory serviceScopeFactory,
        ILogger<SingleFolderWatcher> logger)
    {
        _watchFolderId = watchFolderId;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
        // Raises events for name and last-write changes of files and folders at any depth below
        // folderPath; InternalBufferSize is in bytes.
        _watcher = new FileSystemWatcher(folderPath)
        {
            EnableRaisingEvents = true,
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            InternalBufferSize = 65536,
            Filter = "*.*"
        };

        _watcher.Changed += OnChanged;
        _watcher.Created += OnCreated;
        _watcher.Deleted += OnDeleted;
        _watcher.Renamed += OnRenamed;
        _watcher.Error += OnError;
    }

    /// <summary>
    /// Raised synchronously from OnCreated before the creation is handled, so a pending
    /// DetectMoveOperation can claim it.
    /// </summary>
    private event EventHandler<InterceptableFileSystemEventArgs>? OnItemCreated;

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // The handler runs on the calling thread until its first await; its task is not awaited,
        // and its own catch logs failures.
        _ = TryHandleFileSystemWatcherEvent(e);
    }

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        var interceptableEvent = new InterceptableFileSystemEventArgs(e);
        OnItemCreated?.Invoke(this, interceptableEvent);

        // A creation claimed as the new half of a move is not published as a creation.
        if (interceptableEvent.IsCaptured) return;
        
        _ = TryHandleFileSystemWatcherEvent(e);
    }

    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        _ = TryHandleFileSystemWatcherEvent(e);
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        _ = TryHandleFileSystemWatcherEvent(e);
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        _logger.LogError(e.GetException(), "Error in file system watcher");
    }

    /// <summary>
    /// File.GetAttributes throws for a path that no longer exists; the caller's catch then logs the
    /// error and nothing is published.
    /// </summary>
    private bool IsDirectory(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
    }

    private async Task TryHandleFileSystemWatcherEvent(FileSystemEventArgs e)
    {
        try
        {
            // Ignored paths are dropped before deduplication, so they never enter the tracker.
            if (ShouldIgnoreFile(e)) return;
            
            // Deduplication logic
            var now = DateTime.UtcNow;
            if (_eventTracker.TryGetValue(e.FullPath, out var lastEvent) &&
                e.ChangeType == lastEvent.Item2 &&
                now - lastEvent.Item1 < _deduplicationThreshold)
            {
                // Ignore duplicate event
                return;
            }

            _eventTracker[e.FullPath] = (now, e.ChangeType);

            var isDirectory = false;
            var fileOrFolder = "Item";

            // A deleted path can no longer be read, so deletions keep isDirectory false and take
            // the file switch below.
            if (e.ChangeType != WatcherChangeTypes.Deleted)
            {
                isDirectory = IsDirectory(e.FullPath);
                fileOrFolder = isDirectory ? "Folder" : "File";
            }

            switch (e)
            {
                // Must precede the FileSystemEventArgs case, which would otherwise also match
                // renames, since RenamedEventArgs derives from it.
                case RenamedEventArgs renamedArgs:
                    _logger.LogInformation(
                        "{FileOrFolder} {ChangeType}: {OldFullPath} -> {FullPath}",
                        fileOrFolder,
                        renamedArgs.ChangeType,
                        renamedArgs.OldFullPath,
                        renamedArgs.FullPath
                    );

                    // Folder and file renames carry both names and both full paths, new ones
                    // first.
                    if (isDirectory)
                    {
                        await PublishFileSystemEvent(
                            new LocalFolderRenamed(
                                Path.GetFileName(renamedArgs.FullPath),
                                renamedArgs.FullPath,
                                Path.GetFileName(renamedArgs.OldFullPath),
                                renamedArgs.OldFullPath, _watchFolderId)
                        );
                        return;
                    }

                    await PublishFileSystemEvent(new LocalFileRenamed(
                            Path.GetFileName(renamedArgs.FullPath),
                            renamedArgs.FullPath,
                            Path.GetFileName(renamedArgs.OldFullPath),
                            renamedArgs.OldFullPath, _watchFolderId)
                    );
                    return;

                case FileSystemEventArgs:
                    _logger.LogInformation(
                        "{FileOrFolder} {ChangeType}: {FullPath}",
                        fileOrFolder,
                        e.ChangeType,
                        e.FullPath
                    );

                    // Only Changed, Created and Deleted have cases; other change types return
                    // without publishing.
                    if (isDirectory)
                    {
                        switch (e.ChangeType)
                        {
                            case WatcherChangeTypes.Changed:
                                await PublishFileSystemEvent(
                                    new LocalFolderChanged(
                                        Path.GetFileName(e.FullPath),
                                        e.FullPath,
                                        _watchFolderId)
                                );
                                return;

                            case WatcherChangeTypes.Created:
                                await PublishFileSystemEvent(
                                    new LocalFolderCreated(
                                        Path.GetFileName(e.FullPath),
                                        e.FullPath,
                                        _watchFolderId)
                                );
                                return;

                            case WatcherChangeTypes.Deleted:
                                var movedFolder = await DetectMoveOperation(e);
                                if (movedFolder != null)
                                {
                                    if (IsDirectory(movedFolder.FullPath))
                                    {
                                        _logger.LogInformation(
                                            "Detected move operation for folder: {FullPath} -> {NewFullPath}",
                                            e.FullPath,
                                            movedFolder.FullPath
                                        );
                                        await PublishFileSystemEvent(
                                            new LocalFolderMoved(
                                                Path.GetFileName(movedFolder.FullPath),
                                                movedFolder.FullPath,
                                                e.FullPath, _watchFolderId)
                                        );
                                    }
                                    else
                                    {
                                        await PublishFileSystemEvent(
                                            new LocalFileMoved(
                                                Path.GetFileName(movedFolder.FullPath),
                                                movedFolder.FullPath,
                                                e.FullPath, _watchFolderId)
                                        );
                                    }
                                    
                                    return;
                                }

                                await PublishFileSystemEvent(
                                    new LocalFolderDeleted(
                                        Path.GetFileName(e.FullPath),
                                        e.FullPath, _watchFolderId)
                                );
                                return;
                        }

                        return;
                    }

                    switch (e.ChangeType)
                    {
                        case WatcherChangeTypes.Changed:
                            await PublishFileSystemEvent(
                                new LocalFileChanged(
                                    Path.GetFileName(e.FullPath),
                                    e.FullPath, _watchFolderId)
                            );
                            return;

                        case WatcherChangeTypes.Created:
                            await PublishFileSystemEvent(
                                new LocalFileCreated(
                                    Path.GetFileName(e.FullPath),
                                    e.FullPath, _watchFolderId)
                            );
                            return;

                        case WatcherChangeTypes.Deleted:
                            // Holds this handler for up to one second while the watcher keeps
                            // delivering callbacks. Deleting /w/a/r.pdf and creating /w/b/r.pdf
                            // 300 ms later publishes LocalFileMoved with /w/b/r.pdf as the new
                            // path and /w/a/r.pdf as the old one; if no creation arrives within
                            // the second, LocalFileDeleted is published.
                            var movedFile = await DetectMoveOperation(e);
                            if (movedFile != null)
                            {
                                // The moved item's type is read from its new path, since the
                                // deleted one cannot be inspected.
                                if (IsDirectory(movedFile.FullPath))
                                {
                                    await PublishFileSystemEvent(
                                        new LocalFolderMoved(
                                            Path.GetFileName(movedFile.FullPath),
                                            movedFile.FullPath,
                                            e.FullPath, _watchFolderId)
                                    );
                                }
                                else
                                {
                                    await PublishFileSystemEvent(
                                        new LocalFileMoved(
                                            Path.GetFileName(movedFile.FullPath),
                                            movedFile.FullPath,
                                            e.FullPath, _watchFolderId)
                                    );
                                }
                                
                                return;
                            }

                            await PublishFileSystemEvent(
                                new LocalFileDeleted(
                                    Path.GetFileName(e.FullPath),
                                    e.FullPath, _watchFolderId)
                            );
                            return;
                    }

                    return;
            }

            _logger.LogWarning(
                "Unknown file system event type: {EventType} {ChangeType}",
                e.GetType().Name,
                e.ChangeType.ToString("G")
            );
        }
        catch (Exception ex)
        {
            // Any failure, including attribute reads on vanished paths and publish errors, is
            // logged here and not rethrown, since no caller awaits the task.
            _logger.LogError(
                ex,
                "Error handling file system watcher event: {EventType} {ChangeType}",
                e.GetType().Name,
                e.ChangeType.ToString("G")
            );
        }
    }

    /// <summary>
    /// Matches on file name alone, in any directory of the tree, and returns the first matching
    /// creation, or null after the delay.
    /// </summary>
    private async Task<FileSystemEventArgs?> DetectMoveOperation(FileSystemEventArgs e)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // watcher thread that calls TrySetResult inside OnCreated.
        var tcs = new TaskCompletionSource<FileSystemEventArgs?>(TaskCreationOptions.RunContinuationsAsynchronously);

        EventHandler<InterceptableFileSystemEventArgs>? handler = null;
        handler = (sender, interceptableEvent) =>
        {
            var args = interceptableEvent.Event;
            var newName = Path.GetFileName(args.FullPath);
            var deletedName = Path.GetFileName(e.FullPath);

            // The string comparison is ordinal and case-sensitive, so report.pdf and Report.pdf do
            // not match.
            if (newName == deletedName)
            {
                // Capture tells OnCreated to skip publishing this creation.
                interceptableEvent.Capture();
                // A second matching creation before the handler is removed is ignored.
                tcs.TrySetResult(args);
            }
        };

        // Several deletions waiting at once each add their own handler, and one creation is
        // offered to all of them.
        OnItemCreated += handler;
        try
        {
            var timeoutTask = Task.Delay(1000); // Wait up to 1 second for a matching creation event
            await Task.WhenAny(tcs.Task, timeoutTask);

            if (timeoutTask.IsCompleted)
            {
                return null;
            }

            return tcs.Task.Result;
        }
        finally
        {
            // Removing the handler in finally stops later creations from being claimed after the
            // wait ends.
            OnItemCreated -= handler;
        }
    }
    
    /// <summary>
    /// A new scope per event lets scoped notification handlers resolve their own services; Publish
    /// invokes every handler registered for the event type and awaits them.
    /// </summary>
    private async Task PublishFileSystemEvent(FileSystemEvent @event)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var mediatr = scope.ServiceProvider.GetRequiredService<IMediator>();
        await mediatr.Publish(@event);
    }

    private bool ShouldIgnoreFile(FileSystemEventArgs e)
    {
        // Both names are tested, so renaming ~draft.tmp to draft.docx is ignored because the old
        // name starts with '~'.
        if (e.ChangeType == WatcherChangeTypes.Renamed && e is RenamedEventArgs renamedEventArgs)
            return ShouldIgnoreFile(renamedEventArgs.OldFullPath) || ShouldIgnoreFile(renamedEventArgs.FullPath);

        return ShouldIgnoreFile(e.FullPath);
    }

    private bool ShouldIgnoreFile(string path)
    {
        return IsSystemFile(path) || IsCiDownloadFile(path) || IsCiEvent(path);
    }

    private bool IsCiDownloadFile(string path)
    {
        // Extension comparison is exact, so a .CIDOWNLOAD file is not ignored.
        return Path.GetExtension(path) == ".cidownload";
    }

    private bool IsCiEvent(string path)
    {
        return Path.GetExtension(path) == ".cievent";
    }

    private bool IsSystemFile(string path)
    {
        var fileName = Path.GetFileName(path);
        // Names such as .hidden or ~$doc.docx are ignored. Only the last path segment is tested,
        // so a file inside a dot-named folder is not ignored by this check.
        return fileName.StartsWith('.') || fileName.StartsWith('~');
    }
    
    /// <summary>
    /// Stops raising callbacks; handler tasks already started are not stopped.
    /// </summary>
    public void Dispose()
    {
        _watcher.Dispose();
    }
}
