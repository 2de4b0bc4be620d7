/*
 * Notification raised after a watch folder row is removed, holding its id, root CI folder id and
 * direction.
 */
using Application.Common.Interfaces;
using Domain.Common;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Notifications;

public class WatchFolderDeleted : BaseEvent
{
    public override required long? WatchFolderId { get; set; }

    public required string RootDirectoryCiFolderId { get; set; }
    public required WatchFolderDirection Direction { get; set; }
}
