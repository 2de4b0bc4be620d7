using MediatR;

namespace Application.WatchFolders.Commands;

/// <summary>
/// Declares a MediatR request with no data and no response value.
/// </summary>
public record ScanWatchDirectoriesCommand : IRequest;
