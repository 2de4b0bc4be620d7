/*
 * Periodically probes a drive root and tracks whether it is reachable, logging only when that
 * state changes between online and offline. The constructor classifies the path with
 * `FileLocation.Classify` and warns if the drive is a network location. It then starts a timer
 * that calls `CheckHealth` at the given interval until the monitor is disposed.
 */
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class DriveMonitor : IDisposable
{
    private readonly ILogger _logger;
    private readonly Timer _timer;
    private readonly string _monitoringRoot;
    private readonly TimeSpan _interval;
    private readonly StorageKind _kind;
    private readonly string _fsType;
    /// <summary>
    /// Written from timer callbacks, which may run on different threads, and read at the start of
    /// each check to detect a change of state. It starts as true, so the first failed check logs as
    /// a transition to offline.
    /// </summary>
    private volatile bool _isHealthy = true;

    public DriveMonitor(string anyPathUnderDrive, TimeSpan checkInterval, ILogger logger)
    {
        _logger = logger;
        _interval = checkInterval;

        var (monitoringRoot, kind, fsType) = FileLocation.Classify(anyPathUnderDrive);
        _monitoringRoot = monitoringRoot;
        _kind = kind;
        _fsType = fsType;

        if (kind == StorageKind.Network)
        {
            _logger.LogWarning(
              "WARNING: Using a network path '{Root}' (fs={FsType}). Performance may be impacted.",
              _monitoringRoot, _fsType);
        }

        // A due time of zero runs the first health check immediately rather than after the first
        // interval.
        _timer = new Timer(CheckHealth, null, TimeSpan.Zero, _interval);
    }

    private void CheckHealth(object? _)
    {
        var wasHealthy = _isHealthy;

        try
        {
            if (System.IO.Directory.Exists(_monitoringRoot))
            {
                // Reading a single entry forces real access to the directory, which can surface
                // I/O or permission errors that `Directory.Exists` alone may not raise.
                using var entries = System.IO.Directory.EnumerateFileSystemEntries(_monitoringRoot).GetEnumerator();
                _ = entries.MoveNext();

                // The back-online message is logged only when the previous check had marked the
                // drive offline.
                if (!wasHealthy)
                    _logger.LogInformation("{Kind} path '{Root}' is back online (fs={FsType}).", _kind, _monitoringRoot, _fsType);

                _isHealthy = true;
            }
            else
            {
                MarkOffline(wasHealthy, "Root not found.");
            }
        }
        catch (System.IO.IOException ioe)
        {
            MarkOffline(wasHealthy, $"IO error: {ioe.Message}");
        }
        catch (UnauthorizedAccessException ua)
        {
            MarkOffline(wasHealthy, $"Unauthorized: {ua.Message}");
        }
        catch (Exception ex)
        {
            MarkOffline(wasHealthy, $"Unexpected: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks the drive unhealthy on every failed check, but logs only when the previous state was
    /// healthy, so repeated failures don't flood the log.
    /// </summary>
    private void MarkOffline(bool wasHealthy, string reason)
    {
        _isHealthy = false;
        if (wasHealthy)
            _logger.LogWarning("{Kind} path '{Root}' appears offline. Reason: {Reason}", _kind, _monitoringRoot, reason);
    }

    public void Dispose() => _timer.Dispose();
}
