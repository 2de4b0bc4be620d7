/*
 * Contract for a cancellable scan of the next local folder.
 */
using Application.Uploads.Models;
using Microsoft.Extensions.Logging;

namespace Application.Uploads.Services;

public interface ILocalFolderScanService
{
    Task ScanNextFolderAsync(CancellationToken cancellationToken);
}
