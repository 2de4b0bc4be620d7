/*
 * Tracks one file's progress by finished parts, seeded with parts already done when resuming.
 * Counters are updated with Interlocked so parts can finish on several threads.
 */
using Downloader.Models;

namespace Downloader.Helpers;

internal class FileProgressTracker
{
    private long _completedSize;
    private int _totalProgress;
    private long _receivedBytes;

    private int _totalParts;

    public FileProgressTracker(int totalParts, long partSize, int completedPartCount)
    {
        _totalParts = totalParts;
        _completedSize = completedPartCount * partSize;
        _totalProgress = completedPartCount;
    }

    /// <summary>
    /// This is a percentage of parts, not bytes: 3 of 10 parts gives 30.
    /// </summary>
    public float Progress => (_totalProgress * 100f) / _totalParts;
    public long TransferredSize => _completedSize;
    public long ReceivedBytes => _receivedBytes;

    public void AddCompletedPart(FilePart part)
    {
        Interlocked.Add(ref _completedSize, part.Size);
        Interlocked.Increment(ref _totalProgress);
    }

    /// <summary>
    /// Kept apart from the completed size, which only grows when a whole part finishes.
    /// </summary>
    public void AddReceivedBytes(long receivedBytes)
    {
        Interlocked.Add(ref _receivedBytes, receivedBytes);
    }
}
