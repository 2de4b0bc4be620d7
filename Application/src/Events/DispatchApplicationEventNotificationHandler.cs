/*
 * Generic MediatR notification handler that forwards any published notification deriving from
 * BaseEvent to one IApplicationEventHandler, so a single service receives application events
 * whatever their concrete type.
 */
using Application.Common.Interfaces;
using Domain.Common;
using MediatR;

namespace Application.Events;

public class DispatchApplicationEventNotificationHandler<TNotification>(
    IApplicationEventHandler eventHandler)
    : INotificationHandler<TNotification>
    where TNotification : BaseEvent
{
    private readonly IApplicationEventHandler _eventHandler = eventHandler;

    public async Task Handle(TNotification notification, CancellationToken cancellationToken) =>
        await _eventHandler.HandleApplicationEventAsync(notification, cancellationToken);
}
