/*
 * Resumes a download from parts already fetched. The request adds the finished part numbers to the
 * common fields, and the handler runs the shared DownloadAssetAsync flow with ResumeAsync as its
 * start step, so registration, removal and the published events follow the same rules as a fresh
 * download.
 */
using Application.Services;
using CiApi;
using Downloader;
using Downloader.Models;
using MediatR;

namespace Application.Downloads.Handlers;

public class ResumeDownloadRequest : DownloadRequestBase, IApplicationRequest
{
    public List<int> DownloadedParts { get; set; }
    public string Id { get; set; }
    public override string Type { get; }
}

public class ResumeDownloadRequestHandler : DownloadHandlerBase<ResumeDownloadRequest>, IRequestHandler<ResumeDownloadRequest>
{

    public ResumeDownloadRequestHandler(ICiDownloader ciDownloader, IMediator mediator) : base(ciDownloader, mediator)
    {
    }

    public Task Handle(ResumeDownloadRequest request, CancellationToken cancellationToken)
    {
        return DownloadAssetAsync(request, cancellationToken);
    }

    protected override async Task StartDownloadAsync(IDownload download, ResumeDownloadRequest request, CancellationToken cancellationToken)
    {
        // The part list goes in with the same token passed for both token parameters, as in the
        // fresh-start handler.
        await download.ResumeAsync(request.DownloadedParts, cancellationToken, cancellationToken);
    }
}
