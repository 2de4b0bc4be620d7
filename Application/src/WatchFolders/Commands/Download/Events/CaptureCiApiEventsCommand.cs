namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Captures the remote events of the spaces that the current user's download watch folders watch.
/// </summary>
public record CaptureCiApiEventsCommand() : IRequest;
