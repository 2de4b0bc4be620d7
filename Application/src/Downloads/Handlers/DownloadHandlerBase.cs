/*
 * Shared flow for download handlers: it builds a download from the request through ICiDownloader
 * and registers it in the shared RunningDownloads registry, where the pause and cancel handlers
 * look it up. It then runs a start step supplied by the subclass and turns each outcome and
 * progress callback into a MediatR notification. Completion, pause, cancellation and any other
 * exception each publish their own event, and the registry entry is removed when the run ends.
 */
using System.Linq;
using Application.Downloads.Models;
using Application.Helpers;
using Downloader;
using Downloader.Exceptions;
using Downloader.Models;
using Downloader.Services;
using MediatR;

namespace Application.Downloads.Handlers;

public abstract class DownloadHandlerBase<TDownloadRequest> where TDownloadRequest : DownloadRequestBase
{
    private readonly ICiDownloader _ciDownloader;
    protected readonly IMediator Mediator;

    protected DownloadHandlerBase(ICiDownloader ciDownloader, IMediator mediator)
    {
        Mediator = mediator;
        _ciDownloader = ciDownloader;
    }

    protected async Task<Unit> DownloadAssetAsync(TDownloadRequest request, CancellationToken cancellationToken)
    {
        // Request fields map one to one onto the downloader's own DownloadFileRequest, which
        // shares its name with this namespace's class, hence the full qualification.
        var download = _ciDownloader.CreateFileDownload(new Downloader.Models.DownloadFileRequest
        {
            Address = request.Location,
            FolderPath = request.FolderPath,
            FileName = request.FileName,
            FileSize = request.FileSize,
            OverrideExistingFile = request.OverrideExistingFile,
            DownloadId = request.DownloadId
        });

        // Handlers are attached before the start call, so early progress and file-created
        // callbacks are not lost; these lambdas are async void, so the downloader does not wait
        // for the publish to finish.
        download.DownloadProgress += async (sender, args) => await OnDownloadProgress(download, args);
        download.FileCreated += async (sender, args) => await OnFileCreated(download, args);
        // The update delegate returns the old value, so when an entry already holds this id the
        // new download is not registered and cannot be paused or cancelled by id.
        DownloadStaticMembers.RunningDownloads.AddOrUpdate(download.DownloadId, download, (key, old) => old);

        try
        {
            // The completed event is published only when the start step returns without throwing.
            await StartDownloadAsync(download, request, cancellationToken);
            await OnDownloadCompleted(download);
        }
        catch (DownloadPausedException)
        {
            // Pause and cancellation are reported as their own events rather than as errors, and
            // these catches must come before the general Exception catch.
            await OnDownloadPaused(download);
        }
        catch (DownloadCancelledException)
        {
            await OnDownloadCanceled(download);
        }
        catch (Exception ex)
        {
            // Any other failure, including one thrown while publishing the completed event,
            // becomes an error event that carries the message and stack trace.
            await OnDownloadError(download, ex);
        }
        finally
        {
            // A download that has ended leaves the registry, unless another one took its id.
            DownloadStaticMembers.RunningDownloads.TryRemove(new KeyValuePair<string, IDownload>(download.DownloadId, download));
        }

        return Unit.Value;
    }

    /// <summary>
    /// Subclass hook that begins the transfer, either fresh or resumed; pause and cancellation
    /// reach the catches above as the downloader's exceptions.
    /// </summary>
    protected abstract Task StartDownloadAsync(IDownload download, TDownloadRequest request, CancellationToken cancellationToken);

    protected async Task OnDownloadProgress(IDownload download, DownloadProgressEventArgs e)
    {
        // Every event carries the download id as both its event id and DownloadId, with a fixed
        // type string naming the kind.
        await Mediator.Publish(new DownloadProgressEvent(download.DownloadId, "download-progress")
        {
            DownloadId = download.DownloadId,
            Progress = e.Progress,
            BytesPerSecond = e.BytesPerSecond,
            AverageBytesPerSecond = e.AverageBytesPerSecond,
            ActiveConnections = e.ActiveConnections,
            TargetConnections = e.TargetConnections,
            DownloadedParts = e.DownloadedParts.Select(dto => dto.PartNumber).ToList(),
        });
    }

    protected async Task OnDownloadPaused(IDownload download)
    {
        await Mediator.Publish(new DownloadPausedEvent(download.DownloadId, "download-paused")
        {
            DownloadId = download.DownloadId
        });
    }

    protected async Task OnDownloadCanceled(IDownload download)
    {
        await Mediator.Publish(new DownloadCanceledEvent(download.DownloadId, "download-canceled")
        {
            DownloadId = download.DownloadId
        });
    }

    protected async Task OnDownloadCompleted(IDownload download)
    {
        await Mediator.Publish(new DownloadCompletedEvent(download.DownloadId, "download-completed")
        {
            DownloadId = download.DownloadId
        });
    }

    protected async Task OnDownloadError(IDownload download, Exception ex)
    {
        await Mediator.Publish(new DownloadErrorEvent(download.DownloadId, "download-error")
        {
            DownloadId = download.DownloadId,
            Message = ex.Message,
            StackTrace = ex.StackTrace,
        });
    }

    /// <summary>
    /// Reports the path, name and size of the target file once the downloader creates it.
    /// </summary>
    protected async Task OnFileCreated(IDownload download, FileCreatedEventArgs e)
    {
        await Mediator.Publish(new FileCreatedEvent(download.DownloadId, "download-file-created")
        {
            DownloadId = download.DownloadId,
            FilePath = e.FilePath,
            FileSize = e.FileSize,
            FileName = e.FileName,
        });
    }
}
