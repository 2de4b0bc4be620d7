/*
 * Forwards each application event to the IPC output as an "application-event" message. The message
 * gets a fresh GUID id and the whole event serialized as JSON. It returns an already completed
 * task because WriteOutput is synchronous.
 */
using Application.Common.Interfaces;
using Domain.Common;
using IpcServer.Helpers;
using IpcServer.Models;

namespace IpcServer.Services;

public class IpcApplicationEventHandler : IApplicationEventHandler
{
    private readonly IIpcChannel _ipcChannel;

    public IpcApplicationEventHandler(IIpcChannel ipcChannel)
    {
        _ipcChannel = ipcChannel;
    }

    public Task HandleApplicationEventAsync(BaseEvent applicationEvent, CancellationToken cancellationToken = default)
    {
        _ipcChannel.WriteOutput(new IpcMessage
        {
            Id = Guid.NewGuid().ToString(),
            Type = "application-event",
            Content = JsonHelper.Serialize(applicationEvent)
        });
        return Task.CompletedTask;
    }
}
