/*
 * Internal row shapes for folder-level transfer status. One describes a root folder batch item
 * with its batch, integration request ids, statuses and timestamps. The other aggregates asset
 * counts, sizes, speed and per-state tallies under a root folder.
 */
using Domain.Enums;

namespace Application.LocalApi.Queries;

/// <summary>
/// Flat, init-only row for one root folder transfer item. Nullable members hold ids, a failure
/// reason and times that may be unset.
/// </summary>
internal sealed class FolderRootTransferRow
{
    public required long BatchItemId { get; init; }
    public required long BatchId { get; init; }
    public required string CiFolderId { get; init; }
    public string? IntegrationInvocationRequestId { get; init; }
    public string? IntegrationInvocationClientRequestId { get; init; }
    public required string Name { get; init; }
    public required TransferDirection Direction { get; init; }
    public required TransferStatus RootTransferStatus { get; init; }
    public required BatchTransferStatus BatchTransferStatus { get; init; }
    public required PrepareStatus PrepareStatus { get; init; }
    public required VerificationStatus VerificationStatus { get; init; }
    public TransferReasonCode? FailureReasonCode { get; init; }
    public required DateTime CreatedOn { get; init; }
    public DateTime? StartedOn { get; init; }
    public DateTime? CompletedOn { get; init; }
    public DateTime? FailedOn { get; init; }
}

/// <summary>
/// Aggregate for one RootFolderId. The counts split assets by transfer state, Size against
/// TransferredSize gives progress, and FirstFailureReasonCode holds a single reason rather than all
/// of them.
/// </summary>
internal sealed class FolderAssetTransferStats
{
    public required long RootFolderId { get; init; }
    public required long AssetCount { get; init; }
    public required long CompletedAssetCount { get; init; }
    public required long Size { get; init; }
    public required long TransferredSize { get; init; }
    public required long Speed { get; init; }
    public required long InProgressCount { get; init; }
    public required long QueuedCount { get; init; }
    public required long PendingCount { get; init; }
    public required long PausedCount { get; init; }
    public required long FailedCount { get; init; }
    public required long CanceledCount { get; init; }
    public TransferReasonCode? FirstFailureReasonCode { get; init; }
    public DateTime? StartedOn { get; init; }
    public DateTime? CompletedOn { get; init; }
    public DateTime? FailedOn { get; init; }
}
