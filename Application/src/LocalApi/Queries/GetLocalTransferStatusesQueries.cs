/*
 * MediatR request records for reading local transfer statuses, either filtered, sorted and paged,
 * or looked up by a list of asset IDs.
 */
using Application.Common.Models;
using Domain.Enums;
using MediatR;

namespace Application.LocalApi.Queries;

/// <summary>
/// Every filter defaults to null, and paging defaults to page 1 of 25 items, sorted by CreatedOn in
/// descending order.
/// </summary>
public record GetLocalTransferStatusesQuery(
    List<TransferStatus>? Status = null,
    TransferDirection? TransferDirection = null,
    long? BatchId = null,
    long? BatchItemId = null,
    string? CiAssetId = null,
    string? IntegrationInvocationRequestId = null,
    string? IntegrationInvocationClientRequestId = null,
    int PageNumber = 1,
    int PageSize = 25,
    QueryOrderField OrderBy = QueryOrderField.CreatedOn,
    QueryOrderDirection OrderDirection = QueryOrderDirection.Desc)
    : IRequest<PaginatedList<LocalTransferStatusDto>>;

public record GetLocalTransferStatusesByAssetIdsQuery(
    IReadOnlyList<string> AssetIds) : IRequest<GetLocalTransferStatusesByAssetIdsResponse>;

public record GetLocalTransferStatusesByAssetIdsResponse(
    IReadOnlyList<LocalTransferStatusDto> Items);
