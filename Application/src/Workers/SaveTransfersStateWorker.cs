/*
 * Periodically persists buffered transfer state by calling the buffer's save method once per
 * cycle. The wait between cycles is the configured interval plus jitter.
 */
using Application.Services;
using Application.Users;
using Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

/// <summary>
/// Background worker for saving transfer state to the database
/// </summary>
public class SaveTransfersStateWorker : WorkerBase<SaveTransfersStateWorker>
{
    /// <summary>
    /// Injected once and kept for the worker's lifetime, unlike the workers that resolve their
    /// services from a new scope each cycle.
    /// </summary>
    private readonly ISaveTransferStateBuffer _transferStateBuffer;
    private readonly IAppConfig _appConfig;

    public SaveTransfersStateWorker(
        ISaveTransferStateBuffer buffer,
        IAppConfig config,
        ICurrentUser user,
        ILogger<SaveTransfersStateWorker> logger) : base(user, logger, addJitter: true)
    {
        _transferStateBuffer = buffer;
        _appConfig = config;
    }

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        await _transferStateBuffer.SaveTransfersAsync(stoppingToken);
    }

    protected override int GetIntervalDelay()
    {
        // Read on every cycle, so config changes apply without a restart.
        return _appConfig.Current.SaveTransfersStateWorkerIntervalMs;
    }
}
