/*
 * Contract to start and stop monitoring, keyed by a drive root path string.
 */
namespace Application.Services;

public interface IDriveMonitorRegistry
{
    void StartMonitoring(string driveRootPath);
    void StopMonitoring(string driveRootPath);
}
