/*
 * Starts S3 multipart uploads for the current user's ready, pending direct-upload items in
 * in-progress batches, one item at a time and oldest first. Items are read untracked, so new
 * upload ids and failures reach the database only through the closing bulk update.
 */
namespace Application.Uploads.Commands;

using Application.Common.Interfaces;
using Application.Services;
using Domain.Entities;
using EFCore.BulkExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;

/// <summary>
/// MaxItems caps how many items one call handles, and it is 500 when the sender gives none.
/// </summary>
public record InitiateS3MultipartUploadsCommand(int MaxItems = 500) : IRequest;

/// <summary>
/// Starts the S3 multipart upload of each direct item that has its session key but no upload id
/// yet, with the credentials of its upload package; the upload worker then takes the item.
/// </summary>
public class InitiateS3MultipartUploadsCommandHandler(
    IApplicationDbContext context,
    ICurrentUser user,
    IAwsCredentialCache credentialCache,
    Services.IS3MultipartUploadService s3MultipartUploadService,
    ILogger<InitiateS3MultipartUploadsCommandHandler> logger) : IRequestHandler<InitiateS3MultipartUploadsCommand>
{
    public async Task Handle(InitiateS3MultipartUploadsCommand request, CancellationToken cancellationToken)
    {
        // Rows that already have an S3UploadId drop out of this query, so a later call does not
        // start a second upload for them.
        var items = await context.BatchItems
            .AsNoTracking()
            .Where(item => item.CreatedById == user.GetUserId())
            .Where(item => item.Batch.TransferStatus == BatchTransferStatus.InProgress)
            .Where(item => item.UseDirectS3Upload && item.S3UploadId == null)
            .Where(item => item.CiId != null && item.S3Key != null && item.UploadPackageId != null)
            .Where(item => item.PrepareStatus == PrepareStatus.Ready && item.TransferStatus == TransferStatus.Pending)
            .OrderBy(item => item.CreatedOn)
            .Take(request.MaxItems)
            .ToListAsync(cancellationToken);

        foreach (var item in items)
        {
            try
            {
                // The null-forgiving operators rest on the query's non-null filters on
                // UploadPackageId and S3Key.
                var credentials = await credentialCache.GetOrRefreshAsync(item.UploadPackageId!, cancellationToken);
                item.S3UploadId = await s3MultipartUploadService.InitiateMultipartUploadAsync(credentials!, item.S3Key!, cancellationToken);
            }
            catch (AwsCredentialRefreshException ex) when (ex.IsTerminal)
            {
                logger.LogError(ex, "Could not refresh the credentials of upload package {UploadPackageId}", item.UploadPackageId);
                // A terminal credential error fails only this item, keeping the API's error code
                // when there is one and AwsCredentialRefreshFailed otherwise. Any other exception
                // leaves the loop, and the bulk update below is then not reached.
                item.Fail(ex.CiApiException.Code ?? "AwsCredentialRefreshFailed", ex.Message);
            }
        }

        // Only the listed columns are written, so any other property changed on these untracked
        // items is not saved.
        await context.BulkUpdateEntitiesAsync(items, new BulkConfig
        {
            PropertiesToInclude =
            [
                nameof(BatchItem.S3UploadId), nameof(BatchItem.TransferStatus), nameof(BatchItem.VerificationStatus),
                nameof(BatchItem.FailedOn), nameof(BatchItem.ErrorCode), nameof(BatchItem.ErrorMessage),
                nameof(BatchItem.FailureReasonCode), nameof(BatchItem.CanRetry)
            ]
        }, cancellationToken: cancellationToken);
    }
}
