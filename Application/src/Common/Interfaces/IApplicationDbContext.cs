/*
 * Database contract for the application: one EF Core DbSet per stored entity, from users and
 * configuration through batch transfers, batch items and completed file parts to watch folders,
 * directories, files, local and Ci events and audit entries. Besides SaveChangesAsync and
 * transactions, it offers bulk insert, update, insert-or-update, delete, read and upsert over
 * lists through EFCore.BulkExtensions, each taking an optional BulkConfig, a decimal progress
 * callback, a Type and a cancellation token. TrackEntities, UntrackEntities and ClearChangeTracker
 * manage which entities the change tracker holds. It is IAsyncDisposable, so a context can be
 * released with await using.
 */
using System.Diagnostics.CodeAnalysis;
using Application.Services;
using EFCore.BulkExtensions;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Application.Common.Interfaces;

public interface IApplicationDbContext : IAsyncDisposable
{
    DbSet<User> Users { get; }

    DbSet<AppConfiguration> AppConfigurations { get; }

    DbSet<BatchTransfer> BatchTransfers { get; }

    DbSet<BatchItem> BatchItems { get; }

    /// <summary>
    /// The set is named CompletedParts but holds FilePart entities.
    /// </summary>
    DbSet<FilePart> CompletedParts { get; }

    DbSet<WatchFolder> WatchFolders { get; }

    DbSet<WatchDirectory> WatchDirectories { get; }

    DbSet<WatchFile> WatchFiles { get; }

    DbSet<LocalFsEvent> LocalFsEvents { get; }

    DbSet<CiEvent> CiEvents { get; }

    DbSet<WatchAuditEntry> WatchAuditEntries { get; }

    DatabaseFacade Database { get; }

    /// <summary>
    /// Synchronous; the returned transaction must be committed, because disposing it without a
    /// commit rolls the work back.
    /// </summary>
    IDbContextTransaction BeginTransaction();

    /// <summary>
    /// Unlike DbContext.SaveChangesAsync, the token has no default here, so every caller must pass
    /// one.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes any sequence, while the untrack and bulk methods require a List.
    /// </summary>
    void TrackEntities<T>(IEnumerable<T> entities) where T : class;

    [SuppressMessage("Performance", "EF1001:Internal EF Core API usage.", Justification = "Needed to track entities added later")]
    Task BulkInsertEntitiesAsync<T>(List<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null,
        Type? type = null, CancellationToken cancellationToken = default) where T : class;

    [SuppressMessage("Performance", "EF1001:Internal EF Core API usage.", Justification = "Needed to track entities added later")]
    Task BulkUpdateEntitiesAsync<T>(List<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null,
        Type? type = null, CancellationToken cancellationToken = default) where T : class;

    Task BulkInsertOrUpdateEntitiesAsync<T>(List<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null,
        Type? type = null, CancellationToken cancellationToken = default) where T : class;

    [SuppressMessage("Performance", "EF1001:Internal EF Core API usage.", Justification = "Needed to track entities added later")]
    Task BulkDeleteEntitiesAsync<T>(List<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null,
        Type? type = null, CancellationToken cancellationToken = default) where T : class;

    Task BulkReadEntitiesAsync<T>(List<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null,
        Type? type = null, CancellationToken cancellationToken = default) where T : class;

    [SuppressMessage("Performance", "EF1001:Internal EF Core API usage.", Justification = "Needed to track entities added later")]
    Task BulkUpsertEntitiesAsync<T>(List<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null,
        Type? type = null, CancellationToken cancellationToken = default) where T : class;

    void UntrackEntities<T>(List<T> entities) where T : class;

    void ClearChangeTracker();
}
