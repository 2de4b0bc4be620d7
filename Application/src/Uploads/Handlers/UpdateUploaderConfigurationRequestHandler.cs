/*
 * Applies a partial change to the uploader settings. Only the fields the request sets overwrite
 * the injected UploaderConfiguration, which is changed in place and then handed to the uploader.
 */
using MediatR;
using Uploader;

namespace Application.Uploads.Handlers;

public class UpdateUploaderConfigurationRequest : IApplicationRequest
{
    public int? ConcurrentConnections { get; set; }
    public bool? AutoAdjustConnections { get; set; }
    public long? MaxBytesPerSecond { get; set; }
    public string? Id { get; set; }
}

public class UpdateUploaderConfigurationRequestHandler(ICiUploader ciUploader, UploaderConfiguration configuration)
    : IRequestHandler<UpdateUploaderConfigurationRequest>
{
    public Task Handle(UpdateUploaderConfigurationRequest request, CancellationToken cancellationToken)
    {
        // For example, a request with only MaxBytesPerSecond = 1000 keeps the current connection
        // count and auto-adjust flag and changes just the rate limit.
        if (request.ConcurrentConnections.HasValue)
        {
            configuration.ConcurrentConnections = request.ConcurrentConnections.Value;
        }
        
        if (request.AutoAdjustConnections.HasValue)
        {
            configuration.AutoAdjustConnections = request.AutoAdjustConnections.Value;
        }
        
        if (request.MaxBytesPerSecond.HasValue)
        {
            configuration.MaxBytesPerSecond = request.MaxBytesPerSecond.Value;
        }
        
        // The whole configuration object is sent, not only the fields this request changed.
        ciUploader.SetConfiguration(configuration, cancellationToken);
        
        return Task.CompletedTask;
    }
}
