/*
 * Root of every entity: a long Id plus an in-memory list of domain events that callers can add to,
 * remove from or clear.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Domain.Common;

public abstract class BaseEntity
{
    public long Id { get; set; }

    /// <summary>
    /// Events live only in memory, so a newly constructed or loaded entity starts with none.
    /// </summary>
    private readonly List<BaseEvent> _domainEvents = [];

    /// <summary>
    /// The read-only wrapper is a view of the live list, so events added later appear in it;
    /// NotMapped keeps it out of persistence.
    /// </summary>
    [NotMapped] public IReadOnlyCollection<BaseEvent> DomainEvents => _domainEvents.AsReadOnly();

    public void AddDomainEvent(BaseEvent domainEvent)
    {
        _domainEvents.Add(domainEvent);
    }

    public void RemoveDomainEvent(BaseEvent domainEvent)
    {
        _domainEvents.Remove(domainEvent);
    }

    public void ClearDomainEvents()
    {
        _domainEvents.Clear();
    }
}
