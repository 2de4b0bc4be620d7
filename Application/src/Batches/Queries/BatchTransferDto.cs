/*
 * Read model for one batch transfer, filled from the BatchTransfer entity by the AutoMapper
 * profile below and then completed by query handlers. RunningTransfersCount is left out of the
 * mapping and set separately, and the handler can replace Speed with a live value.
 * SecondsRemaining is derived from the stored fields on each read.
 */
using AutoMapper;
using Domain.Entities;
using Domain.Enums;

namespace Application.Batches.Queries;

public class BatchTransferDto
{
    public long Id { get; init; }
    public required string Name { get; init; }
    public required BatchTransferStatus TransferStatus { get; init; }
    public required PrepareStatus PrepareStatus { get; init; }
    public required VerificationStatus VerificationStatus { get; init; }
    public required TransferDirection Direction { get; init; }
    public required BatchTransferResourceType ResourceType { get; init; }
    public required long Size { get; init; }
    public required long TransferredSize { get; set; }
    public required long TransferredCount { get; set; }
    public required long FileCount { get; init; }
    public required long FolderCount { get; set; }
    public long FailedCount { get; set; }
    public long VerifiedCount { get; set; }
    public long VerificationFailedCount { get; set; }
    public TransferReasonCode? FailureReasonCode { get; set; }
    public required DateTime CreatedOn { get; init; }
    public DateTime? CompletedOn { get; set; }
    public string? ServerPath { get; set; }
    public string? ClientPath { get; set; }
    public string? ClientDriveName { get; set; }
    public required string CiSpaceId { get; set; }
    public bool IsCatalog { get; set; }
    public string? IntegrationInvocationRequestId { get; init; }
    public string? IntegrationInvocationClientRequestId { get; init; }

    public long Speed { get; set; }

    /// <summary>
    /// Computed on every read, never stored. A non-positive Speed returns float.MaxValue instead of
    /// dividing. Example: Size 1000, TransferredSize 400, Speed 100 gives 600 / 100 = 6 seconds.
    /// </summary>
    public float SecondsRemaining => Speed <= 0 ? float.MaxValue : (Size - TransferredSize) / (float) Speed;

    public int RunningTransfersCount { get; set; }
    
    public bool HasAvailableDiskSpace { get; set; }

    public BatchPauseSource? PauseSource { get; set; }

    /// <summary>
    /// Ignoring RunningTransfersCount keeps ProjectTo from translating it to SQL, so it stays 0
    /// until a handler counts the running items.
    /// </summary>
    private class Mapping : Profile
    {
        public Mapping()
        {
            CreateMap<BatchTransfer, BatchTransferDto>()
                .ForMember(dto => dto.RunningTransfersCount, opt => opt.Ignore());
        }
    }
}
