/*
 * Handles a quit request by first sending a PauseAllUserBatchesCommand and then asking the host to
 * stop. The pause is bounded in two ways: a token that cancels after the timeout, and WaitAsync,
 * which stops waiting even if the pause handler ignores that token. Whether the pause succeeds,
 * times out or fails, the stop request in the finally block still runs. This means a stuck pause
 * cannot keep the application from stopping.
 */
using Application.Batches.Commands;
using Microsoft.Extensions.Hosting;

namespace Application.SystemCommands;

public class QuitApplicationCommand : IRequest
{
}

public class QuitApplicationCommandHandler : IRequestHandler<QuitApplicationCommand>
{
    /// <summary>
    /// Used by the three-argument constructor.
    /// </summary>
    private static readonly TimeSpan DefaultPauseTimeout = TimeSpan.FromSeconds(10);

    private readonly IHostApplicationLifetime _lifeTime;
    private readonly ISender _sender;

    private readonly ILogger<QuitApplicationCommandHandler> _logger;
    private readonly TimeSpan _pauseTimeout;

    public QuitApplicationCommandHandler(
        IHostApplicationLifetime lifeTime,
        ISender sender,
        ILogger<QuitApplicationCommandHandler> logger)
        : this(lifeTime, sender, logger, DefaultPauseTimeout)
    {
    }

    /// <summary>
    /// A zero or negative timeout throws ArgumentOutOfRangeException before any field is assigned.
    /// </summary>
    public QuitApplicationCommandHandler(
        IHostApplicationLifetime lifeTime,
        ISender sender,
        ILogger<QuitApplicationCommandHandler> logger,
        TimeSpan pauseTimeout)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(pauseTimeout, TimeSpan.Zero);

        _lifeTime = lifeTime;
        _sender = sender;
        _logger = logger;
        _pauseTimeout = pauseTimeout;
    }

    /// <summary>
    /// The pause uses its own timeout token, not the caller's cancellationToken, so the pause
    /// window depends only on _pauseTimeout.
    /// </summary>
    public async Task Handle(QuitApplicationCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Application shutdown initiated by QuitApplicationCommand. Pausing all in-progress and queued batch transfers.");

        using var pauseTimeoutSource = new CancellationTokenSource();

        try
        {
            pauseTimeoutSource.CancelAfter(_pauseTimeout);

            // The token lets a handler that checks it stop early with OperationCanceledException.
            // WaitAsync throws TimeoutException once _pauseTimeout passes, even if the send has
            // not finished.
            await _sender
                .Send(new PauseAllUserBatchesCommand(), pauseTimeoutSource.Token)
                .WaitAsync(_pauseTimeout);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(
                "Timed out after {PauseTimeout} while pausing transfers during shutdown. Continuing with best-effort application shutdown.",
                _pauseTimeout);
        }
        catch (OperationCanceledException) when (pauseTimeoutSource.IsCancellationRequested)
        {
            // The filter counts cancellation as a timeout only when the local source fired. Any
            // other cancellation falls through to the general catch below.
            _logger.LogWarning(
                "Timed out after {PauseTimeout} while pausing transfers during shutdown. Continuing with best-effort application shutdown.",
                _pauseTimeout);
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so shutdown still goes ahead.
            _logger.LogError(
                ex,
                "Failed to pause all transfers during shutdown. Continuing with best-effort application shutdown.");
        }
        finally
        {
            // Runs on every path, so the host is asked to stop whatever the pause outcome was.
            _lifeTime.StopApplication();
        }
    }

}
