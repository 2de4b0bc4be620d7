using System.Threading;

namespace Downloader.Services;

/// <summary>
/// The MemoryBudget class maintains a global limit on the total number of outstanding memory bytes.
///
/// * No more than maxBytes can be "borrowed" at a time.
/// * Requests are queued in FIFO order.
/// * A request is entirely satisfied only when enough free bytes are available.
///   If not enough bytes are available, the request waits.
/// * Clients must call Release
///   so that the same number of bytes can be handed out next time.
/// </summary>
public sealed class MemoryBudget : IMemoryBudget
{
    private readonly long _maxBytes;
    private long _availableBytes;
    private readonly Lock _lock = new();
    private readonly LinkedList<Waiter> _waiters = [];

    public MemoryBudget(long maxBytes)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        _maxBytes = maxBytes;
        _availableBytes = maxBytes;
    }

    public long MaxBytes => _maxBytes;

    /// <summary>
    /// Requests of zero or fewer bytes get a completed task and take no budget, so Release with the
    /// same value is also a no-op.
    /// </summary>
    public Task AcquireAsync(long bytes, CancellationToken ct)
    {
        if (bytes <= 0) return Task.CompletedTask;
        if (bytes > _maxBytes)
            throw new InvalidOperationException($"Single request {bytes} exceeds global budget {_maxBytes}.");

        Waiter? w;
        LinkedListNode<Waiter>? node;

        lock (_lock)
        {
            // The fast path is taken only when nobody is queued. This keeps FIFO order, so a small
            // request cannot jump ahead of a large waiting one.
            if (_availableBytes >= bytes && _waiters.Count == 0)
            {
                _availableBytes -= bytes;
                return Task.CompletedTask;
            }

            w = new Waiter { BytesNeeded = bytes };
            node = _waiters.AddLast(w);

            if (ct.CanBeCanceled)
            {
                w.Ctr = ct.Register(() =>
                {
                    lock (_lock)
                    {
                        // A null List means the waiter was already served or removed, so a late
                        // cancellation cannot cancel a request that already got its bytes.
                        if (node.List is not null)
                        {
                            _waiters.Remove(node);
                            w.Tcs.TrySetCanceled(ct);
                            // Removing a blocked head request can unblock the smaller requests
                            // queued behind it.
                            TryServeWaiters_NoLock();
                        }
                    }
                });
            }

            return w.Tcs.Task;
        }
    }

    public void Release(long bytes)
    {
        if (bytes <= 0) return;
        lock (_lock)
        {
            _availableBytes += bytes;
            // The cap hides extra Release calls, so available bytes never go above the maximum.
            if (_availableBytes > _maxBytes) _availableBytes = _maxBytes;
            TryServeWaiters_NoLock();
        }
    }

    private void TryServeWaiters_NoLock()
    {
        var node = _waiters.First;
        while (node is not null)
        {
            var req = node.Value;
            // Stops at the first request that does not fit, which keeps strict FIFO order even if
            // later requests would fit.
            if (_availableBytes < req.BytesNeeded) break;

            _availableBytes -= req.BytesNeeded;
            var next = node.Next;
            _waiters.Remove(node);

            req.Ctr.Unregister();
            req.Tcs.TrySetResult(true);

            node = next;
        }
    }

    private sealed class Waiter
    {
        public long BytesNeeded { get; init; }
        public TaskCompletionSource<bool> Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenRegistration Ctr;
    }
}
