using IpcServer.Models;

namespace IpcServer.Services;

/// <summary>
/// Reads request lines and writes messages, each encoded by the encryption service.
/// </summary>
public interface IIpcChannel
{
    Task<string> ReadInputAsync();

    TMessage DeserializeInput<TMessage>(string message) where TMessage : IpcMessage;

    void WriteOutput<TMessage>(TMessage message) where TMessage : IpcMessage;
}
