/*
 * Contract for uploading one batch item, given parts already completed and separate pause and
 * cancel tokens, returning a TransferExecutionResult. It also declares a cancellable pass that
 * polls the status of uploaded assets.
 */
using Application.Services;
using Application.Uploads.Models;
using CiApi.Models.UploadSessions;
using Domain.Entities;
using Domain.Enums;
using Microsoft.Extensions.Logging;
using Uploader;
using Uploader.Models;

namespace Application.Uploads;

public interface IUploadManager
{
    Task<TransferExecutionResult> UploadAssetAsync(
        BatchItem asset,
        List<CompletedUploadPart> completedParts,
        CancellationToken pauseToken,
        CancellationToken cancelToken);

    Task PollUploadedAssetStatusAsync(CancellationToken cancellationToken);
}
