/*
 * Handles every notification derived from FileSystemEvent. It logs the event, records a Discovery
 * audit entry through a request, then adds the event to the shared buffer. The buffer add happens
 * only after the audit send completes, so an exception from the send leaves the event unbuffered.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Commands;
using Application.WatchFolders.Services;
using Domain.Common;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Application.WatchFolders.Notifications.FileSystem;

public class FileSystemEventHandler<TNotification> : INotificationHandler<TNotification> where TNotification : FileSystemEvent
{
    private readonly IFileSystemEventBuffer fileSystemEventBuffer;
    private readonly ISender sender;
    private readonly ILogger<FileSystemEventHandler<TNotification>> logger;

    public FileSystemEventHandler(IFileSystemEventBuffer fileSystemEventBuffer,
        ISender sender,
        ILogger<FileSystemEventHandler<TNotification>> logger)
    {
        this.fileSystemEventBuffer = fileSystemEventBuffer;
        this.sender = sender;
        this.logger = logger;
    }

    public async Task Handle(TNotification notification, CancellationToken cancellationToken)
    {
        // GetType().Name logs the concrete class, such as LocalFileCreated, which tells file from
        // folder events.
        logger.LogInformation("File system event: {EventType} - {ResourcePath}",
            notification.GetType().Name, notification.ResourcePath);

        // A null WatchFolderId becomes 0 through GetValueOrDefault, and the G format writes the
        // enum member's name.
        await sender.Send(new RecordAuditEntryCommand($"Captured File System Event: {notification.EventType:G} for path {notification.ResourcePath}", notification.WatchFolderId.GetValueOrDefault(), WatchAuditEventCategory.Discovery, notification.ResourcePath, notification.PreviousResourcePath), cancellationToken);

        fileSystemEventBuffer.AddEvent(notification);
    }
}
