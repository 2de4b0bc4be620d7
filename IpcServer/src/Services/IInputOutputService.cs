/*
 * Abstracts reading and writing whole text lines asynchronously.
 */
namespace IpcServer.Services;

public interface IInputOutputService
{
    Task<string> ReadLineAsync();

    Task WriteLineAsync(string output);
}
