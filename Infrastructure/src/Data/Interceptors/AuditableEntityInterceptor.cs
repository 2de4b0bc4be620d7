/*
 * Stamps audit timestamps on tracked auditable entities just before EF Core saves, on both the
 * sync and async save paths. Each save override first calls UpdateEntities on the context and then
 * defers to the base interceptor, so the stamped values are written in the same save. Added
 * entities get CreatedOn only if it is unset. Modified entities, and entities whose owned
 * references changed, get ModifiedOn. The clock comes from the injected TimeProvider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Domain.Common;

namespace Infrastructure.Data.Interceptors;

public class AuditableEntityInterceptor : SaveChangesInterceptor
{
    private System.TimeProvider timeProvider;
    public AuditableEntityInterceptor(System.TimeProvider dateTime)
    {
        timeProvider = dateTime;
    }

	public override InterceptionResult<int> SavingChanges(
		DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        UpdateEntities(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

	public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
		DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        UpdateEntities(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public void UpdateEntities(DbContext? context)
    {
        if (context == null) return;

        foreach (var entry in context.ChangeTracker.Entries<BaseAuditableEntity>())
        {
            // An entity whose own columns are unchanged still enters here when an owned reference
            // was added or modified, and the else branch then advances its ModifiedOn.
            if (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.HasChangedOwnedEntities())
            {
                // DateTimeOffset.DateTime drops the offset and gives a DateTime whose Kind is
                // Unspecified, holding the UTC wall-clock value.
                var utcNow = timeProvider.GetUtcNow().DateTime;
                if (entry.State == EntityState.Added)
                {
                    // A CreatedOn the caller already set is kept, and only the default value is
                    // replaced.
                    if (entry.Entity.CreatedOn == default) entry.Entity.CreatedOn = utcNow;
                }
                else entry.Entity.ModifiedOn = utcNow;
            }
        }
    }
}

public static class Extensions
{
    /// <summary>
    /// Only references whose target is tracked and is an owned type count, and only in the Added or
    /// Modified state.
    /// </summary>
    public static bool HasChangedOwnedEntities(this EntityEntry entry) => entry.References.Any(r =>
        r.TargetEntry != null &&
        r.TargetEntry.Metadata.IsOwned() &&
        (r.TargetEntry.State == EntityState.Added || r.TargetEntry.State == EntityState.Modified));
}
