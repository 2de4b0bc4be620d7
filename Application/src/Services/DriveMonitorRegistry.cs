using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Application.Services;

/// <summary>
/// Maps each path to its drive root and shares one controller per root, so the drive is monitored
/// for as long as any path on it is being watched. Calling stop for a root that was never started
/// does nothing. Controllers stay in the dictionary once created.
/// </summary>
public class DriveMonitorRegistry(ILogger<DriveMonitorRegistry> logger) : IDriveMonitorRegistry
{
    private readonly ILogger<DriveMonitorRegistry> _logger = logger;
    private readonly ConcurrentDictionary<string, DriveMonitorController> _driveControllers = new();

    public void StartMonitoring(string path)
    {
        // Paths on the same drive share a root, so they share one controller and one reference
        // count.
        var driveRootPath = Path.GetPathRoot(path)!;
        var controller = _driveControllers.GetOrAdd(driveRootPath, rootPath => new DriveMonitorController(rootPath, _logger));
        controller.StartMonitoring();
    }
    public void StopMonitoring(string path)
    {
        var driveRootPath = Path.GetPathRoot(path)!;
        if (_driveControllers.TryGetValue(driveRootPath, out var controller))
        {
            controller.StopMonitoring();
        }
    }

}
