/*
 * Acts as the NLog target registered as "Ipc": it renders each log event with the target layout
 * and writes it to the IPC channel as a "log" message carrying level, text and exception. It does
 * so only when ASPNETCORE_ENVIRONMENT is exactly "Development" and drops events otherwise.
 */
using IpcServer.Services;
using NLog;
using NLog.Targets;
using IpcServer.Models;
using IpcServer.Helpers;
namespace IpcServer.Logger;


[Target("Ipc")]
public class IpcLogTarget : TargetWithLayout
{
    private IIpcChannel _ipcChannel;
    private readonly bool _isDev;

    public IpcLogTarget()
    {
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        // Read once at construction; the match is case-sensitive.
        _isDev = environment == "Development";
    }

    protected override void InitializeTarget()
    {
        // Write relies on this channel, so it must be resolved before any event is written.
        _ipcChannel = this.ResolveService<IIpcChannel>();

        base.InitializeTarget();
    }
    
    protected override void Write(LogEventInfo logEvent)
    {
        if (!_isDev)
        {
            return;
        }
        
        var message = Layout.Render(logEvent);

        _ipcChannel.WriteOutput(new IpcMessage
        {
            Id = Guid.NewGuid().ToString(),
            Type = "log",
            Content = JsonHelper.Serialize(new
            {
                level = logEvent.Level.Name,
                message,
                exception = logEvent.Exception?.ToString()
            }),
        });
    }
}
