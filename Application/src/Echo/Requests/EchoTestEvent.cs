/*
 * Application event that adds a text message to the id and type kept by the base event.
 */
using Application.Common.Interfaces;

namespace Application.Echo.Requests;

public class EchoTestEvent : ApplicationEvent
{
    public EchoTestEvent(string? id, string? type, string? message) : base(id, type)
    {
        Message = message;
    }
    
    public string Message { get; set; }
}
