/*
 * MediatR query handlers that read the current user's batch item transfer statuses as
 * LocalTransferStatusDto rows. The paged handler builds one EF Core query over BatchItems, scoped
 * to the caller's user id. It adds each optional filter from the request, orders the rows,
 * projects them through LocalTransferStatusProjection.ToDto and returns one page. The asset and
 * content handlers both delegate to LocalTransferStatusContentLookup.GetStatusesAsync and differ
 * only in the folder ids they pass.
 */
using Application.Common.Extensions;
using Application.Common.Interfaces;
using Application.Common.Mappings;
using Application.Common.Models;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.LocalApi.Queries;

/// <summary>
/// Request for statuses matched by asset ids and folder ids; its handler passes both lists
/// unchanged to the shared content lookup.
/// </summary>
public record GetLocalTransferStatusesByContentIdsQuery(
    IReadOnlyList<string> AssetIds,
    IReadOnlyList<string> FolderIds) : IRequest<GetLocalTransferStatusesByContentIdsResponse>;

public record GetLocalTransferStatusesByContentIdsResponse(
    IReadOnlyList<LocalTransferStatusDto> Items);

/// <summary>
/// Flat status row for one batch item; Progress and SecondsRemaining are computed on read and are
/// not stored.
/// </summary>
public class LocalTransferStatusDto
{
    public required long BatchItemId { get; init; }
    public required long BatchId { get; init; }
    public string? CiAssetId { get; init; }
    public string? CiFolderId { get; init; }
    public string? IntegrationInvocationRequestId { get; init; }
    public string? IntegrationInvocationClientRequestId { get; init; }
    public required string Name { get; init; }
    public required BatchItemType Type { get; init; }
    public required TransferDirection Direction { get; init; }
    public required TransferStatus TransferStatus { get; init; }
    public required PrepareStatus PrepareStatus { get; init; }
    public required VerificationStatus VerificationStatus { get; init; }
    public TransferReasonCode? FailureReasonCode { get; init; }
    public long? AssetCount { get; init; }
    public long? CompletedAssetCount { get; init; }

    // Progress and SecondsRemaining are derived from Size, TransferredSize and Speed.
    public required long Size { get; init; }
    public required long TransferredSize { get; init; }
    public required long Speed { get; init; }

    /// <summary>
    /// Percent of Size transferred, capped at 100; for example Size 200 with TransferredSize 50
    /// gives 25, and TransferredSize 250 gives 125, capped to 100. Size of zero or less gives 0,
    /// which avoids dividing by zero.
    /// </summary>
    public float Progress =>
        Size > 0
            ? MathF.Min(100, (float)TransferredSize / Size * 100)
            : 0;

    /// <summary>
    /// Remaining bytes divided by Speed, floored at 0; for example Size 1000, TransferredSize 400
    /// and Speed 200 give 3. A Speed of zero or less returns float.MaxValue instead of dividing.
    /// </summary>
    public float SecondsRemaining =>
        Speed <= 0
            ? float.MaxValue
            : MathF.Max(0,  (float)(Size - TransferredSize) / Speed);
    public required DateTime CreatedOn { get; init; }
    public DateTime? StartedOn { get; init; }
    public DateTime? CompletedOn { get; init; }
    public DateTime? FailedOn { get; init; }
}

/// <summary>
/// Paged, filterable status list limited to items the current user created.
/// </summary>
public class GetLocalTransferStatusesQueryHandler : IRequestHandler<GetLocalTransferStatusesQuery, PaginatedList<LocalTransferStatusDto>>
{
    private IApplicationDbContext _context;
    private ICurrentUser _currentUser;

    public GetLocalTransferStatusesQueryHandler(IApplicationDbContext context, ICurrentUser currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<PaginatedList<LocalTransferStatusDto>> Handle(GetLocalTransferStatusesQuery request, CancellationToken cancellationToken)
    {
        long? userId = _currentUser.GetUserId();
        // Paging values are normalised first so that even the empty result carries them;
        // PageNumber 0 becomes 1, and PageSize 500 becomes 100 while 0 becomes 1.
        int pageNumber = Math.Max(1, request.PageNumber);
        int pageSize = Math.Clamp(request.PageSize, 1, 100);

        // With no user id there is nothing to scope to, so an empty page is returned without
        // querying the database.
        if (userId is not { } currentUserId)
        {
            return PaginatedList<LocalTransferStatusDto>.Empty(pageNumber, pageSize);
        }

        var baseQuery = _context.BatchItems
            .AsNoTracking()
            // Scope every page to the items created by the current user.
            .Where(item => item.CreatedById == currentUserId);

        // Every filter below narrows the same query, so the filters combine with AND, and any
        // filter left unset adds no condition.
        if (request.BatchId is not null)
        {
            baseQuery = baseQuery.Where(item => item.BatchId == request.BatchId.Value);
        }

        if (request.BatchItemId is not null)
        {
            baseQuery = baseQuery.Where(item => item.Id == request.BatchItemId.Value);
        }

        // Null, empty or whitespace-only id strings are treated as unset rather than matched
        // literally.
        if (!string.IsNullOrWhiteSpace(request.CiAssetId))
        {
            baseQuery = baseQuery.Where(item => item.CiId == request.CiAssetId);
        }

        if (!string.IsNullOrWhiteSpace(request.IntegrationInvocationRequestId))
        {
            baseQuery = baseQuery.Where(item =>
                item.Batch.IntegrationInvocationRequestId == request.IntegrationInvocationRequestId);
        }

        if (!string.IsNullOrWhiteSpace(request.IntegrationInvocationClientRequestId))
        {
            baseQuery = baseQuery.Where(item =>
                item.Batch.IntegrationInvocationClientRequestId == request.IntegrationInvocationClientRequestId);
        }

        // A null or empty status list applies no filter; otherwise an item must have one of the
        // listed statuses.
        if (request.Status?.Any() == true)
        {
            baseQuery = baseQuery.Where(item => request.Status.Contains(item.TransferStatus));
        }

        if (request.TransferDirection is not null)
        {
            baseQuery = baseQuery.Where(item => item.Direction == request.TransferDirection.Value);
        }

        // Any OrderBy value other than Name, Size or Status, including an unset one, falls back to
        // ordering by CreatedOn.
        baseQuery = request.OrderBy switch
        {
            QueryOrderField.Name => baseQuery.OrderByDir(item => item.Name, request.OrderDirection),
            QueryOrderField.Size => baseQuery.OrderByDir(item => item.Size, request.OrderDirection),
            QueryOrderField.Status => baseQuery.OrderByDir(item => item.TransferStatus, request.OrderDirection),
            _ => baseQuery.OrderByDir(item => item.CreatedOn, request.OrderDirection)
        };

        // Projection happens inside the query before paging, so the page is cut from the ordered,
        // filtered rows.
        return await baseQuery
            .Select(LocalTransferStatusProjection.ToDto)
            .PaginatedListAsync(pageNumber, pageSize);
    }
}

/// <summary>
/// Asset-only lookup; it passes an empty collection expression for the folder ids.
/// </summary>
public class GetLocalTransferStatusesByAssetIdsQueryHandler : IRequestHandler<GetLocalTransferStatusesByAssetIdsQuery, GetLocalTransferStatusesByAssetIdsResponse>
{
    private IApplicationDbContext _context;
    private ICurrentUser _currentUser;

    public GetLocalTransferStatusesByAssetIdsQueryHandler(IApplicationDbContext context, ICurrentUser currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<GetLocalTransferStatusesByAssetIdsResponse> Handle(GetLocalTransferStatusesByAssetIdsQuery request, CancellationToken cancellationToken)
    {
        IReadOnlyList<LocalTransferStatusDto> items =
            await LocalTransferStatusContentLookup.GetStatusesAsync(_context, _currentUser, request.AssetIds, [], cancellationToken);

        return new GetLocalTransferStatusesByAssetIdsResponse(items);
    }
}

/// <summary>
/// Lookup by both asset ids and folder ids, forwarding the two request lists as given.
/// </summary>
public class GetLocalTransferStatusesByContentIdsQueryHandler : IRequestHandler<GetLocalTransferStatusesByContentIdsQuery, GetLocalTransferStatusesByContentIdsResponse>
{
    private IApplicationDbContext _context;
    private ICurrentUser _currentUser;

    public GetLocalTransferStatusesByContentIdsQueryHandler(IApplicationDbContext context, ICurrentUser currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<GetLocalTransferStatusesByContentIdsResponse> Handle(GetLocalTransferStatusesByContentIdsQuery request, CancellationToken cancellationToken)
    {
        IReadOnlyList<LocalTransferStatusDto> items =
            await LocalTransferStatusContentLookup.GetStatusesAsync(_context, _currentUser, request.AssetIds, request.FolderIds, cancellationToken);

        return new GetLocalTransferStatusesByContentIdsResponse(items);
    }
}
