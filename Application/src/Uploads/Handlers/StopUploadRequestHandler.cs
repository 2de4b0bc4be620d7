/*
 * Stops a running upload by taking it out of the shared RunningUploads registry and pausing it; an
 * unknown id is quietly ignored.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Uploader;

namespace Application.Uploads.Handlers;

public class StopUploadRequest : IApplicationRequest
{
    public string? UploadId { get; set; }
    public string? Id { get; set; }
}

public class StopUploadRequestHandler(
    ILogger<StopUploadRequestHandler> loggingService)
    : IRequestHandler<StopUploadRequest>
{
    public Task Handle(StopUploadRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A blank id throws, and the catch below logs it and rethrows it to the caller.
            if (string.IsNullOrWhiteSpace(request.UploadId))
            {
                throw new Exception("Upload id is required");
            }

            // Because the entry is removed here first, the upload handler's own key-and-instance
            // removal later finds nothing for this upload.
            UploadStaticMembers.RunningUploads.TryRemove(request.UploadId, out var upload);

            if (upload is null)
            {
                return Task.CompletedTask;
            }

            upload.Pause();

            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            loggingService.LogError(e, "Error stopping upload with id {UploadId}", request.UploadId);
            throw;
        }
    }
}
