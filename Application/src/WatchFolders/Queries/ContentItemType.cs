/*
 * Defines whether a content item is a folder or a file, and a fixed node limit of 10000 for
 * subtree queries.
 */
using Domain.Entities;
using MediatR;
using CiApi;
using System.Linq.Expressions;

namespace Application.WatchFolders.Queries;

public enum ContentItemType
{
    Folder,
    File
}

internal static class SubtreeQueryLimits
{
    public const int NodeLimit = 10000;
}
