/*
 * Declares a parameterless MediatR query whose response is one record holding nine integer counts.
 */
using MediatR;

namespace Application.WatchFolders.Queries;

public record WatchFolderCountsDto(
    int Total,
    int Uploads,
    int Downloads,
    int Active,
    int UpToDate,
    int Paused,
    int Disabled,
    int NoError,
    int Errored);

/// <summary>
/// Has no members, so a request carries no filter or argument.
/// </summary>
public record GetWatchFolderCountsQuery : IRequest<WatchFolderCountsDto>;
