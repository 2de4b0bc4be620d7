/*
 * Tracks completion of a group of parts and signals when the group is done. The completed count
 * starts from the parts already marked complete and rises by one on each CompletePart call,
 * whichever part number is passed. ShouldCompleteBatch compares that count with the part count.
 * AcquireBatchCompleteLock returns true only to its first caller, so a single caller can finish
 * the batch and set BatchCompleteSignal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Uploader.Models;

public class FilePartBatch
{
    private int _completedPartCount;
    private readonly int _partCount;
    private readonly Lock _lock;
    private bool _isComplete;

    public FilePartBatch(int batchNumber, List<FilePart> parts, bool isPending)
    {
        BatchNumber = batchNumber;
        Parts = parts;
        PartNumbers = parts.Select(part => part.PartNumber).ToHashSet();
        PartCount = parts.Count;
        IsPending = isPending;
        // RunContinuationsAsynchronously keeps code awaiting the signal from running inline on the
        // thread that sets it.
        BatchCompleteSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _completedPartCount = parts.Count(part => part.IsComplete);
        _partCount = parts.Count;
        _lock = new Lock();
    }

    public int BatchNumber { get; }

    public List<FilePart> Parts { get; }

    public HashSet<int> PartNumbers { get; }

    public int PartCount { get; }

    public bool IsPending { get; }

    public TaskCompletionSource BatchCompleteSignal { get; }

    public int PendingPartCount => PartCount - _completedPartCount;

    public void CompletePart(int partNumber) => Interlocked.Increment(ref _completedPartCount);

    public bool ShouldCompleteBatch() => _partCount == _completedPartCount;

    public bool AcquireBatchCompleteLock()
    {
        using var scope = _lock.EnterScope();

        if (_isComplete)
        {
            return false;
        }

        _isComplete = true;
        return true;
    }
}

public static class FilePartBatchExtensions
{
    public static Task WhenAllCompleteAsync(this IEnumerable<FilePartBatch> batches) =>
        Task.WhenAll(batches.Select(b => b.BatchCompleteSignal.Task));
}
