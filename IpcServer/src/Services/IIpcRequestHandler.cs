/*
 * Contract turning an IPC request message into its response asynchronously.
 */
using IpcServer.Models;

namespace IpcServer.Services;

public interface IIpcRequestHandler
{
    Task<IpcResponseMessage> HandleAsync(IpcRequestMessage request, CancellationToken cancellationToken);
}
