/*
 * Resumes a partly finished upload. The request names the file, the asset and the parts already
 * sent. The handler reuses the shared create, register and report flow of UploadHandlerBase and
 * supplies only the step that starts the transfer.
 */
using MediatR;
using Uploader;

namespace Application.Uploads.Handlers;

public class ResumeUploadRequest : UploadRequestBase, IApplicationRequest
{
    public int PartCount { get; set; }
    public string? Id { get; set; }

    public List<int> UploadedPartNumbers { get; set; } = new();
    public List<Uploader.Models.CompletedUploadPart> UploadedParts { get; set; } = new();
}

public class ResumeUploadRequestHandler(
    ICiUploader ciUploader,
    IMediator mediator
) : UploadHandlerBase<ResumeUploadRequest>(ciUploader, mediator), IRequestHandler<ResumeUploadRequest>
{
    public Task Handle(ResumeUploadRequest request, CancellationToken cancellationToken) => UploadAssetAsync(request, cancellationToken);
    
    protected override async Task StartUploadAsync(IUpload upload, ResumeUploadRequest request)
    {
        // Passes CancellationToken.None, so the request's token does not reach the transfer; a
        // running upload can instead be paused through the shared registry.
        await upload.ResumeUploadAsync(new Uploader.Models.ResumeUploadRequest
        {
            AssetId = request.AssetId,
            FilePath = request.FilePath,
            PartCount = request.PartCount,
            UploadedPartNumbers = request.UploadedPartNumbers,
            UploadedParts = request.UploadedParts
        }, CancellationToken.None);
    }
    
}
