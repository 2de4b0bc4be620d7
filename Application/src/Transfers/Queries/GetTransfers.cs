/*
 * Defines a flat transfer view built from a batch item, and a MediatR request that asks for a
 * paginated list of such views. An AutoMapper profile fills the view by matching member names, and
 * the view derives the time left and the percentage done from Size, TransferredSize and Speed. The
 * query record carries the filters plus paging and ordering settings, which default to page 1, 10
 * items, newest CreatedOn first.
 */
using System.Linq.Expressions;
using Application.Common.Models;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Transfers.Queries;

/// <summary>
/// Read-model of one BatchItem; apart from the two computed values, every member is a plain
/// settable property filled by the mapping below.
/// </summary>
public class TransferDto
{
    public long Id { get; set; }
    public string Name { get; set; }

    public DateTime CreatedOn { get; set; }
    public long CreatedById { get; set; }
    public string CreatedByName { get; set; }
    public DateTime? ModifiedOn { get; set; }

    public string Type { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public PrepareStatus PrepareStatus { get; set; }
    public VerificationStatus VerificationStatus { get; set; }
    public TransferReasonCode FailureReasonCode { get; set; }
    public string Direction { get; set; }

    public long BatchId { get; set; }
    public string Path { get; set; }

    public string CiId { get; set; }
    public string ParentCiFolderId { get; set; }
    public string CiSpaceId { get; set; }

    public long Size { get; set; }
    public long TotalAssetCount { get; set; }
    public long TotalFolderCount { get; set; }

    public long? ParentId { get; set; }
    public long? RootFolderId { get; set; }
    public bool IsRootFolder { get; set; }
    public string LocalMd5Checksum { get; set; }
    public string CiMd5Checksum { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public string Exception { get; set; }
    public int RetryCount { get; set; }

    public DateTime? PreparedOn { get; set; }
    public DateTime? StartedOn { get; set; }
    public DateTime? PausedOn { get; set; }
    public DateTime? CanceledOn { get; set; }
    public DateTime? TransferredOn { get; set; }
    public DateTime? VerifiedOn { get; set; }
    public DateTime? FailedOn { get; set; }
    public DateTime? CompletedOn { get; set; }
    public bool OverrideExistingFile { get; set; }

    public bool IsDownloadable { get; set; }
    public bool IsArchiving { get; set; }
    public bool IsArchived { get; set; }
    public bool IsRestoring { get; set; }

    public bool IsIncomplete { get; set; }
    public bool IsExecutableFile { get; set; }
    public bool IsVirusDetected { get; set; }
    public bool IsUploading { get; set; }
    public bool HasInsufficientDownloadRights { get; set; }

    /// <summary>
    /// Speed feeds the computed SecondsRemaining: with Size 1000, TransferredSize 400 and Speed 200
    /// it gives (1000 - 400) / 200 = 3; a Speed of zero or less gives float.MaxValue instead of
    /// dividing.
    /// </summary>
    public required long Speed { get; set; }
    // ReSharper disable once UnusedMember.Global
    public float SecondsRemaining => Speed <= 0 ? float.MaxValue : (float)(Size - TransferredSize) / Speed;
    /// <summary>
    /// Progress is a percentage of Size: 250 of 1000 gives 25, and a Size of 0 gives 0 rather than
    /// a division by zero.
    /// </summary>
    public long TransferredSize { get; set; }
    // ReSharper disable once UnusedMember.Global
    public float Progress => Size != 0 ? (float)TransferredSize / Size * 100 : 0;

    /// <summary>
    /// Being required, FolderPath and Speed must be set in any object initializer that creates this
    /// type.
    /// </summary>
    public required string FolderPath { get; set; }
    public string ServerAbsolutePath { get; set; }

    /// <summary>
    /// Members with the same name are mapped by convention; TransferredSize is also mapped
    /// explicitly from the source property of the same name.
    /// </summary>
    private class Mapping : Profile
    {
        public Mapping() =>
            CreateMap<BatchItem, TransferDto>()
                .ForMember(dto => dto.TransferredSize,
                    opt => opt.MapFrom(src => src.TransferredSize));
    }
}

/// <summary>
/// The two leading lists and the set of names are required arguments, while the optional ids and
/// FolderPath default to null.
/// </summary>
public record GetTransfersQuery(
    List<TransferStatus> Status,
    TransferDirection? TransferDirection,
    HashSet<BatchItemType> Types,
    HashSet<string> Names,
    long? BatchId = null,
    string FolderPath = null,
    long? WatchFolderId = null,
    long? WatchDirectoryId = null,
    long? WatchFileId = null,
    int PageNumber = 1,
    int PageSize = 10,
    QueryOrderField OrderBy = QueryOrderField.CreatedOn,
    QueryOrderDirection OrderDirection = QueryOrderDirection.Desc) : IRequest<PaginatedList<TransferDto>>;
