namespace Downloader.Services;

/// <summary>
/// Tracks the number of file parts downloaded and determines when to flush the buffer.
/// </summary>
internal class FilePartBuffer
{
    #region fields
    private readonly int _flushThreshold = 100;
    private readonly Lock _lock = new();
    private int _partCount;
    #endregion
    /// <summary>
    /// Adds a new file part to the buffer counter.
    /// </summary>
    public void AddPart()
    {
        // Parts may be added from several download tasks at once. The lock keeps concurrent
        // increments from being lost.
        lock (_lock)
        {
            _partCount++;
        }
    }
    
    /// <summary>
    /// Determines whether the buffer should be flushed based on the part count threshold.
    /// Resets the counter and returns true if the threshold is reached.
    /// </summary>
    /// <returns>True if the buffer should be flushed; otherwise, false.</returns>
    public bool ShouldFlushBuffer()
    {
        lock (_lock)
        {
            // Anything above the threshold is dropped by resetting to zero. For example, 130 parts
            // before a check gives true and a count of 0, not 30.
            if (_partCount < _flushThreshold) return false;
            _partCount = 0;
            return true;
        }
    }
}
