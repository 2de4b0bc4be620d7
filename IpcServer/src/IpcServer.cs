/*
 * Runs as a hosted background service that reads requests line by line from an IIpcChannel and
 * writes every reply back through the same channel. A termination line sends a
 * QuitApplicationCommand and ends the loop. Any other line is deserialized and handed to a scoped
 * IIpcRequestHandler on its own task, so replies can leave in any order and are matched by Id. A
 * SYSTEM-START message goes out before the first read and a SYSTEM-TERMINATED message after the
 * loop ends. The _isTerminated flag is shared by the loop, StopAsync and Dispose.
 */
using IpcServer.Helpers;
using IpcServer.Models;
using IpcServer.Services;
using Application.Common.Interfaces;
using Application.Common.Mappings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using FluentValidation;
using MediatR;
using Ardalis.GuardClauses;
using Application.SystemCommands;
using Domain.Common;
namespace IpcServer;

public class IpcServer : BackgroundService
{
    private IIpcChannel _ipcChannel;
    private IServiceScopeFactory _serviceScopeFactory;
    private ILogger<IpcServer> _logger;

    /// <summary>
    /// Checked only at the top of each loop pass, so a loop waiting inside ReadInputAsync keeps
    /// waiting until another line arrives even after this is set.
    /// </summary>
    private bool _isTerminated = false;

    public IpcServer(IIpcChannel ipcChannel, IServiceScopeFactory serviceScopeFactory, ILogger<IpcServer> logger)
    {
        _ipcChannel = ipcChannel;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    public bool IsTerminated
    {
        get => _isTerminated;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returns at once so host startup is not held up by the read loop, which runs on a
        // thread-pool task.
        Task.Run(async () => await RunAsync(stoppingToken), stoppingToken);
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _isTerminated = true;
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// The main loop for the IPC server. Should be run in the background thread
    /// </summary>
    private async Task RunAsync(CancellationToken stoppingToken)
    {
        // Sent before the first read, so the other side knows the server is listening before it
        // sends anything.
        SendStartSignal();
        while (!_isTerminated && !stoppingToken.IsCancellationRequested)
        {
            var input = await _ipcChannel.ReadInputAsync();
            // Should be caught in the try catch because DeserializeInput throws an exception if the message is invalid
            try
            {
                // A null line (end of input), a blank line, or "terminate" in any letter case with
                // surrounding whitespace all count as termination.
                if (IsTerminationSignal(input))
                {
                    _logger.LogInformation($"Received termination signal: {input ?? "<EMPTY>"}. Terminating the IPC Server...");
                    await HandleAppTerminationAsync();
                    break;
                }

                // Throws on input that cannot be decrypted or parsed; the catch below then replies
                // with the fallback request id.
                var ipcRequest = _ipcChannel.DeserializeInput<IpcRequestMessage>(input);

                // Run the request handler in a new thread, not waiting for it to finish
                _ = Task.Run(async () => await HandleRequestAsync(ipcRequest, stoppingToken), stoppingToken);
            }
            catch (Exception ex)
            {
                SendErrorResponse(null, ex);
            }
        }

        // Also set here so IsTerminated reports true after a termination signal, not only after
        // StopAsync or Dispose.
        _isTerminated = true;
        SendTerminatedSignal();
    }

    private async Task HandleRequestAsync(IpcRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A new scope per request gives each handler its own scoped services, which are
            // disposed when the request finishes.
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var requestMessageHandler = scope.ServiceProvider.GetRequiredService<IIpcRequestHandler>();

            var response = await requestMessageHandler.HandleAsync(request, cancellationToken).ConfigureAwait(false); 

            _ipcChannel.WriteOutput(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while handling the IPC request.");
            // request may be null here, in which case the reply falls back to "unknown request
            // id".
            SendErrorResponse(request?.Id, ex);
        }
    }

    private async Task HandleAppTerminationAsync()
    {
        // Call the quit application command
        try
        {
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var sender = scope.ServiceProvider.GetRequiredService<ISender>();
            await sender.Send(new QuitApplicationCommand());
        }
        catch (Exception ex)
        {
            // Failures are only logged; RunAsync still breaks out and sends the terminated signal.
            _logger.LogError(ex, "An error occurred while handling application termination.");
        }
    }

    /// <summary>
    /// Content carries the full exception text, plus the inner exception when there is one, as
    /// JSON.
    /// </summary>
    private void SendErrorResponse(string requestId, Exception e)
    {
        var response = new IpcMessage
        {
            Id = requestId ?? "unknown request id",
            Type = "ipc-unknown-error",
            Content = JsonHelper.Serialize( new
            {
                error = e?.ToString() ?? "Unknown LogError",
                innerError = e?.InnerException?.ToString()
            })
        };

        _ipcChannel.WriteOutput<IpcMessage>(response);
    }

    private void SendStartSignal()
    {
        var response = new IpcMessage
        {
            Id = "start",
            Type = "SYSTEM-START",
            Content = JsonHelper.Serialize(new { message = "IPC Server started" })
        };

        _ipcChannel.WriteOutput(response);
    }

    private void SendTerminatedSignal()
    {
        var response = new IpcMessage
        {
            Id = "terminated",
            Type = "SYSTEM-TERMINATED",
            Content = JsonHelper.Serialize(new { message = "IPC Server Terminated" })
        };
        _ipcChannel.WriteOutput(response);
    }

    private bool IsTerminationSignal(string message)
    {
        // For example, "  terminate " trims and uppercases to "TERMINATE" and returns true, while
        // "TERMINATED" returns false.
        if (string.IsNullOrWhiteSpace(message) ||
            message.Trim().ToUpper() is "TERMINATE" or "TERMINATE\n")
        {
            return true;
        }
        return false;
    }

    public override void Dispose()
    {
        _isTerminated = true;
        base.Dispose();
    }
}
