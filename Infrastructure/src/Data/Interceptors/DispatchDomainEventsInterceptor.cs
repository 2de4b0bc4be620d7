/*
 * Publishes domain events through MediatR after EF Core has saved changes. Both save-completed
 * overrides call DispatchDomainEvents before the base handler, and the sync path blocks until it
 * finishes. Events are gathered from every tracked entity that has any, cleared from those
 * entities, then published one at a time in the order they were gathered.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Domain.Common;

namespace Infrastructure.Data.Interceptors;

public class DispatchDomainEventsInterceptor : SaveChangesInterceptor
{
    private MediatR.IMediator mediator ;

    public DispatchDomainEventsInterceptor(MediatR.IMediator mediator)
    {
        this.mediator = mediator;
    }

public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
{
    // Blocks the saving thread until every event has been published.
    DispatchDomainEvents(eventData.Context).GetAwaiter().GetResult();
    return base.SavedChanges(eventData, result);
}

public override async ValueTask<int> SavedChangesAsync(
    SaveChangesCompletedEventData eventData,
    int result,
    CancellationToken cancellationToken = default)
{
    await DispatchDomainEvents(eventData.Context);
    return await base.SavedChangesAsync(eventData, result, cancellationToken);
}

    public async Task DispatchDomainEvents(DbContext? context)
    {
        if (context == null) return;

        var entities = context.ChangeTracker.Entries<BaseEntity>()
            .Where(e => e.Entity.DomainEvents.Any())
            .Select(e => e.Entity)
            .ToList();

        var domainEvents = entities
            .SelectMany(e => e.DomainEvents)
            .ToList();

        // Clearing before publishing means a handler that saves through the same context again
        // finds no events left to re-dispatch.
        entities.ForEach(e => e.ClearDomainEvents());

        // Each Publish is awaited before the next starts, and an exception stops the remaining
        // events, which are already cleared from their entities.
        foreach (var domainEvent in domainEvents) await mediator.Publish(domainEvent);
    }
}
