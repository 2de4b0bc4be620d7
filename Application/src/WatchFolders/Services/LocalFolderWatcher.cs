/*
 * Keeps one SingleFolderWatcher per folder path string in a concurrent map, creating it in
 * WatchFolder and disposing it when that path is unwatched or the whole set is disposed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Services;

public class LocalFolderWatcher(IServiceScopeFactory serviceScopeFactory, ILogger<SingleFolderWatcher> logger)
    : IFolderWatcher, IDisposable
{
    // Dictionary to store folder watchers
    private readonly ConcurrentDictionary<string, SingleFolderWatcher> _watchers = new();

    /// <summary>
    /// Keys compare as exact strings, so differently cased or slash-terminated spellings of one
    /// folder get separate watchers.
    /// </summary>
    public void WatchFolder(string folderPath, long watchFolderId)
    {
        // Check if already watching this folder
        if (_watchers.ContainsKey(folderPath)) return;

        logger.LogInformation("Watching folder: {FolderPath}", folderPath);

        // Create a new FileSystemWatcher for this folder
        var watcher = new SingleFolderWatcher(
            folderPath,
            watchFolderId,
            serviceScopeFactory,
            logger
        );

        // Store the watcher
        _watchers[folderPath] = watcher;
    }


    public void UnwatchFolder(string folderPath)
    {
        if (_watchers.TryRemove(folderPath, out var watcher))
        {
            logger.LogInformation("Unwatching folder: {FolderPath}", folderPath);
            watcher.Dispose();
        }
    }

    public void UnwatchAll()
    {
        // Keys returns a snapshot, so removing entries while looping over it is allowed.
        foreach (var folderPath in _watchers.Keys) UnwatchFolder(folderPath);
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers.Values) watcher.Dispose();
        _watchers.Clear();
    }
}
