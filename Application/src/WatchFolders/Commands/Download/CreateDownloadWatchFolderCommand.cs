/*
 * Carries a local path and the CI space and folder IDs as a MediatR request whose handler returns
 * the created WatchFolder entity.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.WatchFolders.Notifications;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download;

public class CreateDownloadWatchFolderCommand : IRequest<WatchFolder>
{
    public required string Path { get; set; }
    public required string CiSpaceId { get; set; }
    public required string CiFolderId { get; set; }
}
