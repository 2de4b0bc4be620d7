/*
 * Declares a MediatR request that asks for a paginated list of watch folder DTOs, with optional
 * status, direction and error filters and a sort order.
 */
using Application.Common.Interfaces;
using Application.Common.Models;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

/// <summary>
/// With no arguments it asks for page one of ten, sorted by CreatedOn descending, with all three
/// filters null.
/// </summary>
public record GetWatchFoldersQuery(
    WatchFolderStatus? Status = null,
    WatchFolderDirection? Direction = null,
    bool? HasError = null,
    int PageNumber = 1,
    int PageSize = 10,
    QueryOrderField OrderBy = QueryOrderField.CreatedOn,
    QueryOrderDirection OrderDirection = QueryOrderDirection.Desc) : IRequest<PaginatedList<WatchFolderDto>>;
