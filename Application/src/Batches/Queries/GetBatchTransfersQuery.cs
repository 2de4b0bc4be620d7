/*
 * MediatR request for one page of batch transfers, filtered by status list and optional direction.
 * With no other arguments it returns page 1, ten per page, newest CreatedOn first.
 */
using Application.Common.Models;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using Domain.Enums;
using MediatR;

namespace Application.Batches.Queries;

public record GetBatchTransfersQuery(
    List<BatchTransferStatus> Status,
    TransferDirection? TransferDirection = null,
    int PageNumber = 1,
    int PageSize = 10,
    QueryOrderField OrderBy = QueryOrderField.CreatedOn,
    QueryOrderDirection OrderDirection = QueryOrderDirection.Desc) : IRequest<PaginatedList<BatchTransferDto>>;
