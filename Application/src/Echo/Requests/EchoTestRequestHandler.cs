/*
 * Handles an echo request by publishing an event and then returning the original message.
 */
using MediatR;

namespace Application.Echo.Requests;

public class EchoTestRequestHandler : IRequestHandler<EchoTestRequest, EchoTestResponse>
{
    private readonly IMediator _mediator;
    
    public EchoTestRequestHandler(IMediator mediator)
    {
        _mediator = mediator;
    }
    
    public async Task<EchoTestResponse> Handle(EchoTestRequest request, CancellationToken cancellationToken)
    {
        // The event gets type "echo-event" and a prefixed message; for Message "hi" the event says
        // "Echo Event: hi" while the response carries just "hi".
        await _mediator.Publish(new EchoTestEvent(request.Id, "echo-event", $"Echo Event: {request.Message}"), cancellationToken);
        
        return new EchoTestResponse{ Message = request.Message };
    }
}
