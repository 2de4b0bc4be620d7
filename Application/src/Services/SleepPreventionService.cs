using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Application.Services;

/// <summary>
/// Provides the common request-state handling for platform-specific sleep-prevention
/// implementations.
/// </summary>
public abstract class SleepPreventionServiceBase : ISleepPreventionService
{
    /// <summary>
    /// 1 means a sleep-prevention request is active, and 0 means none is. It is only changed
    /// through Interlocked.Exchange so concurrent callers agree on who changes it.
    /// </summary>
    private int _isRunning;

    /// <summary>
    /// Applies the platform-specific mechanism that asks the operating system not to sleep.
    /// </summary>
    protected abstract void PreventSystemSleepInternal();

    /// <summary>
    /// Applies the platform-specific mechanism that releases the sleep-prevention request.
    /// </summary>
    protected abstract void AllowSystemSleepInternal();

    /// <inheritdoc />
    /// <remarks>
    /// An atomic transition distinguishes the first request from duplicates. This prevents
    /// concurrent transfer work from applying the operating-system action more than once.
    /// </remarks>
    public void PreventSystemSleep()
    {
        // Only the caller that changes 0 to 1 applies the OS action. Repeated calls while it is
        // active do nothing, and no count is kept, so one AllowSystemSleep call releases the
        // request for everyone.
        if (Interlocked.Exchange(ref _isRunning, 1) == 0)
        {
            PreventSystemSleepInternal();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The atomic transition ensures the operating-system release action is applied only
    /// when there is an active prevention request to release.
    /// </remarks>
    public void AllowSystemSleep()
    {
        // Only the caller that changes 1 to 0 releases. This also makes a release without an
        // earlier request do nothing.
        if (Interlocked.Exchange(ref _isRunning, 0) == 1)
        {
            AllowSystemSleepInternal();
        }
    }
}

/// <summary>
/// Prevents macOS from idle-sleeping by starting the system <c>caffeinate</c> utility.
/// </summary>
/// <remarks>
/// Failures are logged without crashing the caller.
/// </remarks>
public class SleepPreventionServiceMac(
    ILogger<SleepPreventionServiceMac> loggingService
) : SleepPreventionServiceBase, ISleepPreventionService
{
    private Process? _caffeinateProcess;

    /// <inheritdoc />
    protected override void PreventSystemSleepInternal()
    {
        try
        {
            // Check if an existing caffeinate process exists and is still running, and skip, if so
            if (_caffeinateProcess is not null && !_caffeinateProcess.HasExited)
            {
                return;
            }

            // Run the caffeinate process
            // -i : Prevent the system from idle sleeping
            _caffeinateProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "caffeinate",
                    Arguments = "-i",
                    RedirectStandardOutput = false,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // A failed start is logged but leaves the base flag set to 1. Later PreventSystemSleep
            // calls therefore do not retry until AllowSystemSleep has been called.
            _caffeinateProcess.Start();
        }
        catch (Exception ex)
        {
            // If we couldn't start the caffeinate process for some reason (can't find the file, can't start the process),
            // we are not going to prevent sleeping but hopefully the app will keep running nevertheless
            loggingService.LogWarning(ex, "PreventSystemSleep: Could not start the caffeinate process");
        }
    }

    /// <inheritdoc />
    protected override void AllowSystemSleepInternal()
    {
        try
        {
            if (_caffeinateProcess is not null)
            {
                if (!_caffeinateProcess.HasExited)
                {
                    // Kill is needed because caffeinate -i runs until it is stopped.
                    _caffeinateProcess.Kill();
                }

                _caffeinateProcess.Dispose();
                // Cleared so the next prevention request starts a new process instead of reusing a
                // disposed one.
                _caffeinateProcess = null;
            }
        }
        catch (Exception ex)
        {
            // If the caffeinate process cannot be forcibly closed (not running?, insufficient rights?), we'll just log
            // the error and hope for the best
            loggingService.LogWarning(ex, "AllowSystemSleepInternalAsync: Could not stop the caffeinate process");
        }
    }
}

/// <summary>
/// Uses the Windows <c>SetThreadExecutionState</c> API to prevent idle sleep.
/// </summary>
public class SleepPreventionServiceWindows : SleepPreventionServiceBase
{
    [Flags]
    private enum EXECUTION_STATE : uint
    {
        ES_CONTINUOUS = 0x80000000,
        ES_SYSTEM_REQUIRED = 0x00000001
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

    private ManualResetEventSlim? _releaseSignal;

    /// <inheritdoc />
    protected override void PreventSystemSleepInternal()
    {
        // ES_CONTINUOUS keeps the setting in force until it is changed. It applies to the calling
        // thread, so a dedicated thread sets it and later clears it when signalled.
        var releaseSignal = new ManualResetEventSlim(false);
        Interlocked.Exchange(ref _releaseSignal, releaseSignal);
        var thread = new Thread(() =>
        {
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
            releaseSignal.Wait();
            // ES_CONTINUOUS alone clears the earlier system-required request.
            SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
            releaseSignal.Dispose();
        })
        {
            IsBackground = true
        };
        thread.Start();
    }

    /// <inheritdoc />
    protected override void AllowSystemSleepInternal()
    {
        // Signals the thread that made the request to clear it on that same thread.
        Interlocked.Exchange(ref _releaseSignal, null)?.Set();
    }
}
