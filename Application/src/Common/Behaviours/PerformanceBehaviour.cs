/*
 * Times each request as it passes through the MediatR pipeline and logs a warning with the request
 * type name when the handler took longer than 500 ms. The response is returned unchanged.
 */
using System.Diagnostics;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Common.Behaviours;

public class PerformanceBehaviour<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly Stopwatch _timer;
    private readonly ILogger<TRequest> _logger;

    public PerformanceBehaviour(
        ILogger<TRequest> logger)
    {
        _timer = new Stopwatch();

        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        _timer.Start();
        var response = await next(cancellationToken);
        _timer.Stop();
        
        var elapsedMilliseconds = _timer.ElapsedMilliseconds;

        // The comparison is strict, so a request taking exactly 500 ms is not logged and one
        // taking 501 ms is.
        if (elapsedMilliseconds > 500)
        {
            var requestName = typeof(TRequest).Name;

            _logger.LogWarning("Long Running Request: {Name} ({ElapsedMilliseconds} ms)",
                requestName, elapsedMilliseconds);
        }

        return response;
    }
}
