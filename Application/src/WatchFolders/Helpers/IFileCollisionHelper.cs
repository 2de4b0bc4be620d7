/*
 * Contract that maps a requested file path to a unique file path, asynchronously and cancellably.
 */
using System.Diagnostics.CodeAnalysis;
using Application.Common.Interfaces;
using EFCore.BulkExtensions;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Helpers;

public interface IFileCollisionHelper
{
    Task<string> GetUniqueFilePathAsync(string path, CancellationToken cancellationToken);
}
