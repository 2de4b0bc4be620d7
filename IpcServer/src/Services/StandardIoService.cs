/*
 * Reads and writes whole lines through the process console, so stdin and stdout carry all IPC
 * traffic.
 */
using System;
using System.Threading.Tasks;
using IpcServer.Services;
using IpcServer.Models;

namespace IpcServer.Services;

public class StandardIoService : IInputOutputService
{
    public Task<string> ReadLineAsync()
    {
        return Console.In.ReadLineAsync();
    }

    public Task WriteLineAsync(string output)
    {
        return Console.Out.WriteLineAsync(output);
    }
}
