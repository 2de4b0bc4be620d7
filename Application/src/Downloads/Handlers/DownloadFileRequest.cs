/*
 * Starts a fresh file download: location, folder, name and size come from DownloadRequestBase, and
 * the handler runs the shared DownloadAssetAsync flow, supplying only the start step, which calls
 * StartAsync.
 */
using Application.Services;
using CiApi;
using Downloader;
using Downloader.Models;
using MediatR;

namespace Application.Downloads.Handlers;

public class DownloadFileRequest : DownloadRequestBase, IApplicationRequest
{
    public string Id { get; set; }

    public override string Type { get; }
}

public class DownloadFileRequestHandler : DownloadHandlerBase<DownloadFileRequest>, IRequestHandler<DownloadFileRequest>
{
    public DownloadFileRequestHandler(ICiDownloader ciDownloader, IMediator mediator) : base(ciDownloader, mediator)
    {
    }

    public Task Handle(DownloadFileRequest request, CancellationToken cancellationToken)
    {
        return DownloadAssetAsync(request, cancellationToken);
    }

    protected override Task StartDownloadAsync(IDownload download, DownloadFileRequest request, CancellationToken cancellationToken)
    {
        // The same token fills both of StartAsync's token parameters, so one cancellation reaches
        // both.
        return download.StartAsync(cancellationToken, cancellationToken);
    }
}
