/*
 * Notification carrying a created watch folder's id, its root directory's CI folder id and its
 * direction, each of which must be set.
 */
using Application.Common.Interfaces;
using Domain.Common;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Notifications;

public class WatchFolderCreated : BaseEvent
{
    public override required long? WatchFolderId { get; set; }

    public required string RootDirectoryCiFolderId { get; set; }
    public required WatchFolderDirection Direction { get; set; }
}
