/*
 * Start and finish notifications that switch drive monitoring on and off for a transfer's file
 * path. The started handler calls StartMonitoring on the shared IDriveMonitorRegistry, and the
 * finished handler calls StopMonitoring with the same path.
 */
using Application.Services;
using MediatR;

namespace Application.Events;

public class TransferStartedNotification : INotification
{
    public required string TransferId { get; set; }
    public required string FilePath { get; set; }
}

public class TransferFinishedNotification : INotification
{
    public required string TransferId { get; set; }
    public required string FilePath { get; set; }
}

public class TransferStartedNotificationHandler(IDriveMonitorRegistry driveMonitor) : INotificationHandler<TransferStartedNotification>
{
    /// <summary>
    /// Monitoring is keyed by FilePath only, and TransferId is not read here.
    /// </summary>
    public async Task Handle(TransferStartedNotification notification, CancellationToken cancellationToken)
    {
        driveMonitor.StartMonitoring(notification.FilePath);
    }
}

public class TransferFinishedHandler(IDriveMonitorRegistry driveMonitor) : INotificationHandler<TransferFinishedNotification>
{
    public async Task Handle(TransferFinishedNotification notification, CancellationToken cancellationToken)
    {
        driveMonitor.StopMonitoring(notification.FilePath);
    }
}
