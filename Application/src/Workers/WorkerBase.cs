using Application.Users;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

/// <summary>
/// Base class for background service workers.
/// </summary>
/// <typeparam name="T">The type of the worker class.</typeparam>
public abstract class WorkerBase<T> : BackgroundService
{
    private readonly Random _random;
    private readonly ICurrentUser _user;
    private readonly ILogger<T> _logger;
    private readonly bool _addJitter;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkerBase{T}"/> class.
    /// </summary>
    /// <param name="user">The current user context.</param>
    /// <param name="logger">The logger instance.</param>
    /// <param name="addJitter">Whether to add random jitter to the interval delay.</param>
    protected WorkerBase(
        ICurrentUser user,
        ILogger<T> logger,
        bool addJitter = true)
    {
        _user = user;
        _logger = logger;
        _addJitter = addJitter;

        _random = new();
    }

    /// <summary>
    /// Executes the background service loop.
    /// </summary>
    /// <param name="stoppingToken">Token to signal cancellation.</param>
    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop keeps ticking with no user signed in; it just skips the work and waits again.
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_user.HasUser())
            {
                var concurrency = GetConcurrency();
                // All runs start at once and the tick waits for the slowest one before the delay
                // begins.
                var tasks = Enumerable.Range(1, concurrency)
                    .Select(_ => ProcessJobInternalAsync(stoppingToken));

                await Task.WhenAll(tasks);
            }

            // Jitter adds 0 to 99 ms, e.g. a 1000 ms interval waits 1000 to 1099 ms. A negative
            // total makes Task.Delay throw, except -1, which waits forever.
            var delay = GetIntervalDelay() + GetDelayJitter();
            // Cancelling during the delay throws out of ExecuteAsync, and that ends the loop.
            await Task.Delay(delay, stoppingToken);
        }
    }

    /// <summary>
    /// Processes a single job iteration.
    /// </summary>
    /// <param name="stoppingToken">Token to signal cancellation.</param>
    protected abstract Task ProcessJobAsync(CancellationToken stoppingToken);
    
    /// <summary>
    /// Gets the polling interval delay in milliseconds.
    /// </summary>
    /// <returns>The delay in milliseconds.</returns>
    protected abstract int GetIntervalDelay();

    private async Task ProcessJobInternalAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Errors are logged and swallowed so one failed run neither stops the loop nor faults
            // the other concurrent runs.
            await ProcessJobAsync(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing job in {WorkerName}", typeof(T).Name);
        }
    }

    /// <summary>
    /// Gets the number of concurrent instances of <see cref="ProcessJobAsync"/> to run.
    /// </summary>
    protected virtual int GetConcurrency() => 1;

    private int GetDelayJitter()
    {
        if (!_addJitter)
        {
            return 0;
        }

        // Upper bound is exclusive, so the result is 0 to 99.
        return _random.Next(0, 100);
    }
}
