/*
 * Base event type carrying a settable identifier and type string.
 */
using MediatR;

namespace Application;

public abstract class ApplicationEvent(string id, string type) : Domain.Common.BaseEvent
{
    public string Id { get; set; } = id;
    public string Type { get; set; } = type;
}
