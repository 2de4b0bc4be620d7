/*
 * Wraps a watcher event so a subscriber can claim it; the flag only turns on.
 */
namespace Application.WatchFolders.Services;

public class InterceptableFileSystemEventArgs(FileSystemEventArgs @event)
{
    public FileSystemEventArgs Event { get; } = @event;
    public bool IsCaptured { get; private set; }
    public void Capture() => IsCaptured = true;
}
