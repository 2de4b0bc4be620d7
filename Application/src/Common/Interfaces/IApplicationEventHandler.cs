/*
 * Contract for asynchronously handling one application event given as a BaseEvent, with optional
 * cancellation.
 */
using Domain.Common;

namespace Application.Common.Interfaces;

public interface IApplicationEventHandler
{
    Task HandleApplicationEventAsync(BaseEvent applicationEvent, CancellationToken cancellationToken = default);
}
