namespace Application.Batches.Commands;

/// <summary>
/// Parameterless request; the handler is not in this file, and it is sent after watch folders are
/// flagged for rescan.
/// </summary>
public record WatchLocalFoldersCommand : IRequest;
