/*
 * Contract for three cancellable download steps: preparing folder trees, scanning a folder, and
 * getting asset download URLs.
 */
namespace Application.Downloads.Services;

public interface IDownloadFolderService
{
    Task PrepareFolderTreeAsync(CancellationToken cancellationToken);

    Task ScanFolderAsync(CancellationToken cancellationToken);

    Task GetAssetDownloadUrls(CancellationToken cancellationToken);
}
