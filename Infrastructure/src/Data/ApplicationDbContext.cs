/*
 * Entity Framework Core context that exposes the application's tables as sets and implements
 * IApplicationDbContext with helpers for transactions, manual change-tracking state and
 * EFCore.BulkExtensions bulk operations. Entity mappings come from configuration classes found in
 * this assembly, not from the context itself. The bulk wrappers pass every argument unchanged to
 * the library, so batching, configuration and progress reporting behave exactly as
 * EFCore.BulkExtensions defines them.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using EFCore.BulkExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage;
using System.Reflection;

namespace Infrastructure.Data;
public class ApplicationDbContext : DbContext, IApplicationDbContext
{
    public ApplicationDbContext(
        DbContextOptions<ApplicationDbContext> options
    )
        : base(options) { }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access and returns the context's set for
    /// that entity type, so no set is stored in a field.
    /// </summary>
    public DbSet<User> Users => Set<User>();

    public DbSet<AppConfiguration> AppConfigurations => Set<AppConfiguration>();

    public DbSet<BatchTransfer> BatchTransfers => Set<BatchTransfer>();
    public DbSet<BatchItem> BatchItems => Set<BatchItem>();
    public DbSet<FilePart> CompletedParts => Set<FilePart>();

    public DbSet<WatchFolder> WatchFolders => Set<WatchFolder>();
    public DbSet<WatchDirectory> WatchDirectories => Set<WatchDirectory>();
    public DbSet<WatchFile> WatchFiles => Set<WatchFile>();
    public DbSet<LocalFsEvent> LocalFsEvents => Set<LocalFsEvent>();
    public DbSet<CiEvent> CiEvents => Set<CiEvent>();
    public DbSet<WatchAuditEntry> WatchAuditEntries => Set<WatchAuditEntry>();


    /// <summary>
    /// Opens a transaction on the context's connection. The caller must commit and dispose it, and
    /// SaveChanges calls made while it is open run inside it.
    /// </summary>
    public IDbContextTransaction BeginTransaction()
    {
        return Database.BeginTransaction();
    }

    /// <summary>
    /// Marks each entity Modified and attaches it if it was not tracked. The next SaveChanges then
    /// issues an UPDATE covering every mapped column of these entities, not only the changed ones.
    /// </summary>
    public void TrackEntities<T>(IEnumerable<T> entities) where T : class
    {
        foreach (var entity in entities)
        {
            Entry(entity).State = EntityState.Modified;
        }
    }

    /// <summary>
    /// This wrapper and the bulk wrappers below it await the library method for the same operation,
    /// which writes straight to the database instead of going through SaveChanges.
    /// </summary>
    public async Task BulkInsertEntitiesAsync<T>(
        List<T> entities,
        BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null,
        Type? type = null,
        CancellationToken cancellationToken = default) where T : class
    {
        await this.BulkInsertAsync<T>(
            entities,
            bulkConfig,
            progress,
            type,
            cancellationToken);
    }

    public async Task BulkUpdateEntitiesAsync<T>(
        List<T> entities,
        BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null,
        Type? type = null,
        CancellationToken cancellationToken = default) where T : class
    {
        await this.BulkUpdateAsync<T>(
            entities,

            bulkConfig,
            progress,
            type,
            cancellationToken);
    }

    public async Task BulkInsertOrUpdateEntitiesAsync<T>(
        List<T> entities,
        BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null,
        Type? type = null,
        CancellationToken cancellationToken = default) where T : class
    {
        await this.BulkInsertOrUpdateAsync<T>(
            entities,
            bulkConfig,
            progress,
            type,
            cancellationToken);
    }

    public async Task BulkDeleteEntitiesAsync<T>(
        List<T> entities,
        BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null,
        Type? type = null,
        CancellationToken cancellationToken = default) where T : class
    {
        await this.BulkDeleteAsync<T>(
            entities,
            bulkConfig,
            progress,
            type,
            cancellationToken);
    }

    /// <summary>
    /// The list is both input and output: entities are matched to database rows and the stored
    /// values are loaded into the same objects.
    /// </summary>
    public async Task BulkReadEntitiesAsync<T>(
        List<T> entities,
        BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null,
        Type? type = null,
        CancellationToken cancellationToken = default) where T : class
    {
        await this.BulkReadAsync<T>(
            entities,
            bulkConfig,
            progress,
            type,
            cancellationToken);
    }

    /// <summary>
    /// Calls the same library operation as BulkInsertOrUpdateEntitiesAsync, so the two methods
    /// behave identically.
    /// </summary>
    public async Task BulkUpsertEntitiesAsync<T>(
        List<T> entities,
        BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null,
        Type? type = null,
        CancellationToken cancellationToken = default) where T : class
    {
        await this.BulkInsertOrUpdateAsync<T>(
            entities,
            bulkConfig,
            progress,
            type,
            cancellationToken);
    }

    /// <summary>
    /// Setting Detached makes the context stop tracking these objects, so later changes to them are
    /// not saved unless they are attached again.
    /// </summary>
    public void UntrackEntities<T>(List<T> entities) where T : class
    {
        foreach (var entity in entities)
        {
            Entry(entity).State = EntityState.Detached;
        }
    }

    /// <summary>
    /// The base call runs first, then every IEntityTypeConfiguration in the assembly containing
    /// this context is applied.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        builder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Detaches every tracked entity in one step, whereas UntrackEntities detaches only the
    /// entities it is given.
    /// </summary>
    public void ClearChangeTracker()
    {
        ChangeTracker.Clear();
    }
}
