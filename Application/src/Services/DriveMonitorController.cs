/*
 * Reference-counts monitoring requests for one drive root. The first start creates a
 * `DriveMonitor` that checks every five seconds, and the matching last stop disposes it. The count
 * is changed atomically, but the monitor field itself is assigned outside any lock.
 */
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class DriveMonitorController(string driveRootPath, ILogger logger)
{
    private readonly string _driveRootPath = driveRootPath;
    private readonly ILogger _logger = logger;
    private DriveMonitor? _driveMonitor;
    private int _requestCount;

    public void StartMonitoring()
    {
        if (Interlocked.Increment(ref _requestCount) == 1)
        {
            _driveMonitor = new DriveMonitor(_driveRootPath, TimeSpan.FromSeconds(5), _logger);
        }
    }

    public void StopMonitoring()
    {
        if (Interlocked.Decrement(ref _requestCount) == 0)
        {
            _driveMonitor?.Dispose();
            _driveMonitor = null;
        }
    }
}
