/*
 * Gets an access token by publishing a GetCredentials event and waiting until something calls
 * SetCredentials, which raises a private event that completes the waiting call. Several calls can
 * wait at once, and one SetCredentials call completes all of them. With no waiter, SetCredentials
 * does nothing. The result is an exception when no non-empty token arrives within 30 seconds.
 */
using Domain.Common;
using MediatR;

namespace Application.Common.Interfaces;

public interface ICredentialsService
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    void SetCredentials(SetCredentialsRequest request);
}

public class SetCredentialsRequest
{ 
    public string AccessToken { get; set; }
}

public class ApplicationCredentialsService(IPublisher publisher) : ICredentialsService
{
    private event EventHandler<SetCredentialsRequest>? OnSetCredentials;

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that calls SetCredentials.
        var tcs = new TaskCompletionSource<SetCredentialsRequest>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(object? s, SetCredentialsRequest r) => tcs.TrySetResult(r);
    
        // The handler is subscribed before publishing, so a reply given while Publish is still
        // running is not missed. The finally block removes it again on every path.
        OnSetCredentials += Handler;
        await publisher.Publish(new GetCredentials(), cancellationToken);
        try
        {
            // If the token is cancelled, the delay task finishes as cancelled and WhenAny returns
            // it, so cancellation also surfaces as the timeout exception.
            var timeout = Task.Delay(30_000, cancellationToken);
            var completed = await Task.WhenAny(tcs.Task, timeout);

            if (completed == timeout)
                throw new Exception("Failed to get access token. Timeout.");

            if (string.IsNullOrEmpty(tcs.Task.Result.AccessToken)) 
                throw new Exception("Failed to get access token. Access token is null or empty.");

            return tcs.Task.Result.AccessToken;
        }
        finally { OnSetCredentials -= Handler; }
    }

    public void SetCredentials(SetCredentialsRequest request) => OnSetCredentials?.Invoke(this, request);
}

public class GetCredentials : BaseEvent;
