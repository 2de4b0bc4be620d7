/*
 * Runs the common upload flow for the new and resumed upload handlers. UploadAssetAsync creates an
 * upload from the request, forwards its progress and asset-created events, and records it in the
 * shared RunningUploads registry. It then runs the subclass's StartUploadAsync and publishes a
 * completed, stopped or error event through MediatR, with the upload id as the event id. Failures
 * are reported as error events, not thrown to the caller.
 */
using System.Net;
using Application.Uploads.Models;
using Ardalis.GuardClauses;
using MediatR;
using Uploader;
using Uploader.Exceptions;
using CiApiException = Uploader.Exceptions.CiApiException;

namespace Application.Uploads.Handlers;

public abstract class UploadRequestBase
{
    /// <summary>
    /// Each instance gets a new GUID string by default, so a request without an explicit id still
    /// has one for error events.
    /// </summary>
    public string UploadId { get; set; } = Guid.NewGuid().ToString();
    public required string FilePath { get; set; }
    public string? AssetId { get; set; }

    /// <summary>
    /// Only the path and upload id go into the create request; the rest of the request reaches the
    /// uploader later through StartUploadAsync.
    /// </summary>
    public CreateUploadRequest ToCreateUploadRequest() => new()
    {
        FilePath = FilePath,
        UploadId = UploadId
    };
}

public abstract class UploadHandlerBase<TUploadRequest> where TUploadRequest : UploadRequestBase
{
    private readonly ICiUploader _ciUploader;
    protected readonly IMediator Mediator;

    protected UploadHandlerBase(ICiUploader ciUploader, IMediator mediator)
    {
        _ciUploader = ciUploader;
        Mediator = mediator;
    }

    /// <summary>
    /// Returning normally is treated as success and triggers the completed event.
    /// </summary>
    protected abstract Task StartUploadAsync(IUpload upload, TUploadRequest request);

    protected async Task<Unit> UploadAssetAsync(TUploadRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A failure here or at the blank-id check goes to the outer catch and is reported as
            // UnableToCreateUpload with the request's own ids.
            var upload = _ciUploader.CreateAssetUpload(request.ToCreateUploadRequest(), cancellationToken);

            if (string.IsNullOrWhiteSpace(upload.UploadId))
            {
                throw new Exception("Could not create upload");
            }
            
            // Subscribing before the transfer starts means no progress or asset-created event is
            // missed; each lambda captures this upload.
            upload.UploadAssetCreated += async (_, args) => await OnUploadAssetCreated(upload, args);
            upload.UploadProgress += async (_, args) => await OnUploadProgress(upload, args);

            try
            {

                Guard.Against.NullOrWhiteSpace(upload.UploadId);
                
                // Registering before the start lets a StopUploadRequest find and pause the upload
                // while it runs; any entry already under this id is overwritten.
                UploadStaticMembers.RunningUploads[upload.UploadId] = upload;

                await StartUploadAsync(upload, request);

                await OnUploadCompleted(upload);
                
                return Unit.Value;
            }
            catch (Exception e) when (e is OperationCanceledException or UploadPausedException)
            {
                await OnUploadStopped(upload);
                return Unit.Value;
            }
            catch (CiApiException ex)
            {
                await OnUploadError(upload, ex);
                return Unit.Value;
            }
            catch (Exception e)
            {
                // A blank id is rethrown so the outer catch reports it as UnableToCreateUpload;
                // any other exception becomes an UnexpectedError event.
                if (string.IsNullOrWhiteSpace(upload.UploadId))
                {
                    throw new Exception("Could not create upload");
                }
                
                await Mediator.Publish(new UploadErrorEvent(upload.UploadId, "upload-error")
                {
                    UploadId = upload.UploadId,
                    AssetId = upload.AssetId,
                    Message = e.Message,
                    StackTrace = e.StackTrace,
                    Code = "UnexpectedError"
                });

                return Unit.Value;
            }
            finally
            {
                // A transfer that has ended leaves the registry, unless another one took its id.
                UploadStaticMembers.RunningUploads.TryRemove(new KeyValuePair<string, IUpload>(upload.UploadId, upload));
            }
        }
        catch (Exception e)
        {
            // Uses the request's ids because no upload object may exist yet; exceptions thrown
            // from the inner catch blocks also land here.
            await Mediator.Publish(new UploadErrorEvent(request.UploadId, "upload-error")
            {
                UploadId = request.UploadId,
                AssetId = request.AssetId,
                Message = e.Message,
                StackTrace = e.StackTrace,
                Code = "UnableToCreateUpload"
            });

            return Unit.Value;
        }
    }

    /// <summary>
    /// Copies the uploader's progress figures onto the event one for one, except that the uploaded
    /// parts are reduced to their part numbers.
    /// </summary>
    protected async Task OnUploadProgress(IUpload upload, UploadProgressEventArgs e)
    {
        await Mediator.Publish(new UploadProgressEvent(upload.UploadId, "upload-progress")
        {
            UploadId = upload.UploadId,
            AssetId = upload.AssetId,
            Progress = e.Progress,
            UploadedBytes = e.UploadedBytes,
            BytesPerSecond = e.BytesPerSecond,
            AverageBytesPerSecond = e.AverageBytesPerSecond,
            ActiveConnections = e.ActiveConnections,
            TargetConnections = e.TargetConnections,
            UploadedParts = e.UploadedParts.Select(dto => dto.PartNumber).ToList(),
        });
    }
    
    protected async Task OnUploadAssetCreated(IUpload upload, UploadAssetCreatedEventArgs e)
    {
        await Mediator.Publish(new UploadAssetCreatedEvent(upload.UploadId, "upload-asset-created")
        {
            AssetId = e.AssetId,
            PartCount =  e.PartCount,
            UploadId = upload.UploadId
        });
    }
    
    protected async Task OnUploadCompleted(IUpload upload)
    {
        await Mediator.Publish(new UploadCompletedEvent(upload.UploadId, "upload-completed")
        {
            UploadId = upload.UploadId,
            AssetId = upload.AssetId
        });
    }
    
    protected async Task OnUploadStopped(IUpload upload)
    {
        await Mediator.Publish(new UploadStoppedEvent(upload.UploadId, "upload-stopped")
        {
            UploadId = upload.UploadId,
            AssetId = upload.AssetId
        });
    }



    protected async Task OnUploadError(IUpload upload, CiApiException ex)
    {
        // The message falls back to fixed text when the body or its message is null, and a 500
        // always replaces it. For example, a 500 whose body says "bad part" is published with the
        // fixed 500 text but keeps the body's code.
        var message = ex.ErrorBody?.Message ?? "Unknown Ci API error message. This is likely a problem with the uploader";

        if (ex.HttpStatusCode == HttpStatusCode.InternalServerError)
        {
            message = "The API returned a 500 error. Check the Ci API logs for more info.";
        }
        
        await Mediator.Publish(new UploadErrorEvent(upload.UploadId, "upload-error")
        {
            UploadId = upload.UploadId,
            AssetId = upload.AssetId,
            Message = message,
            StackTrace = ex.StackTrace,
            Code = ex.ErrorBody?.Code ?? "UnknownError"
        });
    }
    
    protected async Task OnUploadError(IUpload upload, Exception ex)
    {
        await Mediator.Publish(new UploadErrorEvent(upload.UploadId, "upload-error")
        {
            UploadId = upload.UploadId,
            AssetId = upload.AssetId,
            Message = ex.Message,
            StackTrace = ex.StackTrace,
            Code = "UnexpectedError"
        });
    }
}
