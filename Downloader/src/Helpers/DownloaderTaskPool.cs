/*
 * Runs queued batch tasks for several downloads, keeping the number of running tasks within a
 * target and a hard maximum. Tasks are taken round-robin across per-download queues. AddTasks and
 * SetTargetConnections take the lock and call EnsureTargetConnectionsAreMet, which starts tasks
 * until the target or maximum is reached or the queues are empty. Each started task's continuation
 * settles its BatchTask, lowers the running count and refills slots under the same lock, so a
 * finishing task pulls in the next queued one.
 */
using System.Collections.Concurrent;

namespace Downloader.Helpers;

internal class DownloaderTaskPool
{
    /// <summary>
    /// Position in the queue snapshot where the next round-robin search begins; it is taken modulo
    /// the current queue count on use.
    /// </summary>
    private int _lastQueueIndex = 0;
    private int _currentConnections;
    private int _targetConnections;

    /// <summary>
    /// One FIFO queue per download id. The Queue objects are not thread-safe, so enqueue and
    /// dequeue happen under _lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<BatchTask>> _perFileTaskQueues = new();

    private readonly object _lock = new object();

    public DownloaderTaskPool(int maxConnections, int initialConnections)
    {
        MaxConnections = maxConnections;
        InitialConnections = initialConnections;
        _targetConnections = initialConnections;
    }

    public int InitialConnections { get; }
    public int MaxConnections { get; }
    public int CurrentConnections => _currentConnections;
    public int TargetConnections => _targetConnections;

    /// <summary>
    /// Counts queued tasks plus running ones, so a started task is counted until its continuation
    /// decrements _currentConnections.
    /// </summary>
    public int TotalTasks => _perFileTaskQueues.Sum(pair => pair.Value.Count) + _currentConnections;

    public void AddTasks(string downloadId, List<BatchTask> tasks)
    {
        lock (_lock)
        {
            if (!_perFileTaskQueues.ContainsKey(downloadId))
            {
                _perFileTaskQueues[downloadId] = new Queue<BatchTask>();
            }

            foreach (var task in tasks)
            {
                _perFileTaskQueues[downloadId].Enqueue(task);
            }

            EnsureTargetConnectionsAreMet();
        }
    }

    /// <summary>
    /// Drops the queue for an id together with any tasks still waiting in it; tasks already running
    /// carry on.
    /// </summary>
    public void CompleteBatch(string batchId)
    {
        _perFileTaskQueues.TryRemove(batchId, out _);
    }

    public void SetTargetConnections(int targetConnections)
    {
        // Clamped to MaxConnections. Lowering the target stops nothing already running; it only
        // keeps new tasks from starting until the count falls below it.
        var newTarget = Math.Min(targetConnections, MaxConnections);
        Interlocked.Exchange(ref _targetConnections, newTarget);

        lock (_lock)
        {
            EnsureTargetConnectionsAreMet();
        }
    }

    /// <summary>
    /// Every caller in this class holds _lock, since the queues and _lastQueueIndex have no other
    /// guard. Example: a target of 4 with 1 running asks AddConnections for 3.
    /// </summary>
    public void EnsureTargetConnectionsAreMet()
    {
        if (_currentConnections >= _targetConnections)
        {
            return;
        }

        var connectionsToAdd = _targetConnections - _currentConnections;
        if (connectionsToAdd > 0)
        {
            AddConnections(connectionsToAdd);
        }
    }

    private void AddConnections(int connectionsToAdd)
    {
        for (int i = 0; i < connectionsToAdd; ++i)
        {
            // Hard cap even when the target is higher, since the constructor's initial target is
            // not clamped.
            if (_currentConnections >= MaxConnections)
            {
                break;
            }

            BatchTask? connection = null;

            // The snapshot is retaken on each pass, so queues added or removed since the previous
            // pass are seen.
            var queues = _perFileTaskQueues.Values.ToList();
            if (queues.Count == 0)
            {
                break;
            }

            // Iterate queues starting from _lastQueueIndex for round-robin
            for (int attempts = 0; attempts < queues.Count; ++attempts)
            {
                // Example: with 3 queues and _lastQueueIndex 2, the search visits 2, 0, 1. Taking
                // from queue 2 sets the next start to 0.
                var index = (_lastQueueIndex + attempts) % queues.Count;
                var queue = queues[index];

                if (queue.Count > 0)
                {
                    connection = queue.Dequeue();
                    // Update last index to next queue for fairness
                    _lastQueueIndex = (index + 1) % queues.Count;
                    break;
                }
            }

            if (connection == null)
            {
                // No queue has work, so further passes would find nothing.
                break;
            }

            // Incremented before the generator runs, matching the decrement in the continuation
            // whatever the outcome.
            Interlocked.Increment(ref _currentConnections);

            // Not awaited: the loop goes on to fill the next slot while this task runs.
            connection.Generator()
                 .ContinueWith(t =>
                 {
                     // The slot is freed before the refill below, so that refill sees it as open.
                     Interlocked.Decrement(ref _currentConnections);

                     if (t.IsFaulted)
                     {
                         connection!.Fail(t.Exception);
                     }
                     else if (t.IsCanceled)
                     {
                         connection!.Cancel();
                     }
                     else
                     {
                         connection!.Complete();
                     }

                     // Continuations may run concurrently with AddTasks and SetTargetConnections,
                     // so the refill takes the same lock.
                     lock (_lock)
                     {
                         EnsureTargetConnectionsAreMet();
                     }
                 })
                 .ConfigureAwait(false);
        }
    }
}
