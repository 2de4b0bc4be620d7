using MediatR;
using MediatR.Pipeline;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.Common.Behaviours;

public class LoggingBehaviour<TRequest> : IRequestPreProcessor<TRequest>
{
    private readonly IHostEnvironment _environment;
    private readonly ILogger<TRequest> _logger;

    public LoggingBehaviour(IHostEnvironment environment, ILogger<TRequest> logger)
    {
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Logs requests only in development and only at trace level; elsewhere this does nothing.
    /// </summary>
    public Task Process(TRequest request, CancellationToken cancellationToken)
    {
        // Hack to decrease the noise in the logs in production. In dev there is a request handler for exceptions so we can allow this logging.
        if (!_environment.IsDevelopment())
        {
            return Task.CompletedTask;
        }
        
        var requestName = typeof(TRequest).Name;
        
        if (_logger.IsEnabled(LogLevel.Trace))
        {
            _logger.LogTrace("Received Request: {@Name}. {@Request}", requestName, request);
        }
        
        return Task.CompletedTask;
    }

}
