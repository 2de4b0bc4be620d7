/*
 * Resets batch and item state left over from an interrupted run, once at startup. The extension
 * method opens an async DI scope, resolves the initializer from it and awaits it, so the scoped db
 * context lives only for this pass. The pass logs version info, then runs four bulk updates one
 * after another.
 */
namespace Application;

public static class InitializerExtensions
{
    public static async Task InitializeApplicationAsync(
        this IServiceProvider services,
        CancellationToken cancellationToken = default
    )
    {
        // The scope is needed because the db context is scoped; `await using` disposes it
        // asynchronously once initialization ends, including when it throws.
        await using var scope = services.CreateAsyncScope();

        var initializer = scope.ServiceProvider.GetRequiredService<ApplicationInitializer>();
        await initializer.InitializeAsync(cancellationToken);
    }
}

internal class ApplicationInitializer(
    IApplicationDbContext dbContext,
    IEnvironmentService environmentService,
    ILogger<ApplicationInitializer> logger
)
{
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            logger.LogInformation("🚀 Initializing application...");
            // Both values come from the environment service and are logged as returned, even if
            // unset.
            logger.LogInformation(
                "App Version: {AppVersion}, Revision: {AppRevision}",
                environmentService.GetEnvironmentVariable("APP_VERSION"),
                environmentService.GetEnvironmentVariable("APP_REVISION")
            );

            // Reset batch prepare status to Pending
            var _ = await dbContext.BatchTransfers
                .Where(b => b.PrepareStatus == PrepareStatus.Preparing)
                .ExecuteUpdateAsync(b =>
                    {
                        b.SetProperty(bt => bt.PrepareStatus, PrepareStatus.Pending);
                    },
                    cancellationToken);

            // ExecuteUpdateAsync issues one UPDATE in the database without loading or tracking
            // entities, so no SaveChanges is needed. Items in Preparing return to Pending, the
            // same reset done for batches above.
            var __ = await dbContext.BatchItems
                .Where(t => t.PrepareStatus == PrepareStatus.Preparing)
                .ExecuteUpdateAsync(t =>
                    {
                        t.SetProperty(ti => ti.PrepareStatus, PrepareStatus.Pending);
                    },
                    cancellationToken);

            // Reset batch transfer status
            var ____ = await dbContext.BatchTransfers
                .Where(b => b.TransferStatus == BatchTransferStatus.InProgress)
                .ExecuteUpdateAsync(b =>
                    {
                        b.SetProperty(bt => bt.TransferStatus, BatchTransferStatus.InProgress);
                    },
                    cancellationToken);

            // Reset asset transfer status
            var _____ = await dbContext.BatchItems
                .Where(t => t.TransferStatus == TransferStatus.InProgress || t.TransferStatus == TransferStatus.Paused)
                .ExecuteUpdateAsync(t =>
                    {
                        // Both InProgress and Paused items are set to Pending, so a paused item is
                        // not kept paused across a restart.
                        t.SetProperty(ti => ti.TransferStatus, TransferStatus.Pending);
                    },
                    cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees shutdown instead of a logged error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error is logged and swallowed, so startup continues. Updates that already
            // ran stay applied, since each one commits on its own.
            logger.LogError(ex, "An error occurred while initializing the application.");
        }
    }
}
