/*
 * Contract for a transfer in flight: pause or cancel it asynchronously, or await its
 * CompletionSource.
 */
namespace Application.Services;

public interface IRunningTransfer
{
    Task PauseAsync(CancellationToken cancellationToken);
    Task CancelAsync(CancellationToken cancellationToken);
    TaskCompletionSource CompletionSource { get; }
}
