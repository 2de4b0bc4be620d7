/*
 * Starts a new upload of a local file into a folder or space, with an IsCatalog flag. It runs
 * through the shared flow in UploadHandlerBase, which creates, registers and reports the upload.
 */
using MediatR;
using Uploader;

namespace Application.Uploads.Handlers;

public class UploadAssetRequest : UploadRequestBase, IApplicationRequest
{
    public string? FolderId { get; set; }
    public string? SpaceId { get; set; }
    public bool IsCatalog { get; set; }
    public string? Id { get; set; }
}

public class UploadAssetRequestHandler(ICiUploader ciUploader, IMediator mediator)
    : UploadHandlerBase<UploadAssetRequest>(ciUploader, mediator), IRequestHandler<UploadAssetRequest>
{
    public Task Handle(UploadAssetRequest request, CancellationToken cancellationToken) => UploadAssetAsync(request, cancellationToken);

    
    protected override async Task StartUploadAsync(IUpload upload, UploadAssetRequest request)
    {
        // Unlike a resume, no asset id or part list is sent; CancellationToken.None means the
        // request's token does not reach the transfer.
        await upload.UploadAssetAsync(new Uploader.Models.UploadAssetRequest
        {
            FolderId = request.FolderId,
            SpaceId = request.SpaceId,
            IsCatalog = request.IsCatalog,
            FilePath = request.FilePath
        }, CancellationToken.None);
    }
}
