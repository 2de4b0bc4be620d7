/*
 * Maps a BatchItem to a LocalTransferStatusDto. It is kept as an expression tree so a LINQ query
 * provider can translate it instead of running compiled code.
 */
using System.Linq.Expressions;
using Domain.Entities;

namespace Application.LocalApi.Queries;

internal static class LocalTransferStatusProjection
{
    /// <summary>
    /// The item's CiId fills CiAssetId for assets and CiFolderId for folders. The other field stays
    /// null, and any other item type leaves both null. Integration request ids are copied from the
    /// batch and are null when Batch is null.
    /// </summary>
    public static readonly Expression<Func<BatchItem, LocalTransferStatusDto>> ToDto = item => new LocalTransferStatusDto
    {
        BatchItemId = item.Id,
        BatchId = item.BatchId,
        CiAssetId = item.Type == Domain.Enums.BatchItemType.Asset
            ? item.CiId
            : null,
        CiFolderId = item.Type == Domain.Enums.BatchItemType.Folder
            ? item.CiId
            : null,
        IntegrationInvocationRequestId = item.Batch == null
            ? null
            : item.Batch.IntegrationInvocationRequestId,
        IntegrationInvocationClientRequestId = item.Batch == null
            ? null
            : item.Batch.IntegrationInvocationClientRequestId,
        Name = item.Name,
        Type = item.Type,
        Direction = item.Direction,
        TransferStatus = item.TransferStatus,
        PrepareStatus = item.PrepareStatus,
        VerificationStatus = item.VerificationStatus,
        FailureReasonCode = item.FailureReasonCode,
        Size = item.Size,
        TransferredSize = item.TransferredSize,
        Speed = item.Speed,
        CreatedOn = item.CreatedOn,
        StartedOn = item.StartedOn,
        CompletedOn = item.CompletedOn,
        FailedOn = item.FailedOn
    };
}
