/*
 * Gets an access token over an IPC channel by writing a "get-credentials" message and waiting for
 * the reply that arrives through SetCredentials. Each wait has its own handler on the private
 * event, which completes a TaskCompletionSource.
 */
using Application.Common.Interfaces;

using IpcServer.Models;

namespace IpcServer.Services;

public class IpcCredentialsService(IIpcChannel channel) : ICredentialsService
{
    private readonly IIpcChannel _channel = channel;
    private event EventHandler<SetCredentialsRequest>? OnSetCredentials;

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The wait starts before the request is sent, so a fast reply is not missed.
        var credentialsTask = WaitForCredentialsResponse();
        SendCredentialsRequest();
        var credentials = await credentialsTask;
        return credentials.AccessToken;
    }

    public void SetCredentials(SetCredentialsRequest request)
    {
        // With no pending wait the credentials are dropped, and every pending wait receives this
        // same request.
        OnSetCredentials?.Invoke(this, request);
    }

    private async Task<SetCredentialsRequest> WaitForCredentialsResponse()
    {
        var tcs = new TaskCompletionSource<SetCredentialsRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, SetCredentialsRequest request) => tcs.TrySetResult(request);
        OnSetCredentials += Handler;

        try
        {
            var timeout = Task.Delay(30000);
            if (await Task.WhenAny(tcs.Task, timeout) == timeout)
            {
                // After 30 seconds the wait fails.
                tcs.TrySetException(new Exception("Failed to get access token. Timeout."));
            }
            return await tcs.Task;
        }
        finally
        {
            // The handler is removed even on timeout, so finished waits don't pile up on the
            // event.
            OnSetCredentials -= Handler;
        }
    }

    private void SendCredentialsRequest()
    {
        _channel.WriteOutput(new IpcMessage { Type = "get-credentials" });
    }
}
