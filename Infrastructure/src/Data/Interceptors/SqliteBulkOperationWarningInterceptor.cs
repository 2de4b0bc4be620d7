/*
 * Logs a warning with a filtered call stack when a database connection stays open for at least a
 * threshold, 200 ms by default. Opening events start a Stopwatch kept in a concurrent dictionary
 * keyed by the connection. Closing events remove that timer, stop it and, past the threshold,
 * build the message. The async opening hook overwrites any existing timer, while the sync opened
 * hook only adds one when none exists. Both the async closing and sync closed hooks call
 * CheckAndWarn, and only the first of them finds the timer.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Infrastructure.Data.Interceptors;

public sealed class SqliteBulkOperationWarningInterceptor(
    ILogger<SqliteBulkOperationWarningInterceptor> logger,
    int slowConnectionMs = 200) : DbConnectionInterceptor
{
    private readonly ILogger<SqliteBulkOperationWarningInterceptor> _logger = logger;
    private readonly int _slowConnectionMs = slowConnectionMs;
    /// <summary>
    /// Keyed by connection instance, so concurrent connections are timed separately, and an entry
    /// lives from the open to the first close hook.
    /// </summary>
    private readonly ConcurrentDictionary<System.Data.Common.DbConnection, Stopwatch> _openTimers = new();

    public override async ValueTask<InterceptionResult> ConnectionOpeningAsync(
        System.Data.Common.DbConnection connection,
        ConnectionEventData eventData,
        InterceptionResult result,
        CancellationToken cancellationToken = default)
    {
        _openTimers[connection] = Stopwatch.StartNew();
        return await base.ConnectionOpeningAsync(connection, eventData, result, cancellationToken);
    }

    public override void ConnectionOpened(System.Data.Common.DbConnection connection, ConnectionEndEventData eventData)
    {
        _openTimers.TryAdd(connection, Stopwatch.StartNew());
        base.ConnectionOpened(connection, eventData);
    }

    public override ValueTask<InterceptionResult> ConnectionClosingAsync(
        System.Data.Common.DbConnection connection,
        ConnectionEventData eventData,
        InterceptionResult result)
    {
        CheckAndWarn(connection, eventData);
        return base.ConnectionClosingAsync(connection, eventData, result);
    }

    public override void ConnectionClosed(System.Data.Common.DbConnection connection, ConnectionEndEventData eventData)
    {
        CheckAndWarn(connection, eventData);
        base.ConnectionClosed(connection, eventData);
    }

    private void CheckAndWarn(System.Data.Common.DbConnection connection, ConnectionEventData eventData)
    {
        // A close with no recorded open, or the second close hook for the same connection, returns
        // here without logging.
        if (!_openTimers.TryRemove(connection, out var sw))
            return;
        sw.Stop();

        // Example: with the default 200, a connection held for 199 ms returns silently and one
        // held for 200 ms is logged.
        if (sw.ElapsedMilliseconds < _slowConnectionMs)
            return;

        // Skipping one frame drops CheckAndWarn itself; file names and line numbers appear only
        // when symbol files are available.
        var stack = new StackTrace(1, fNeedFileInfo: true);
        var frames = stack.GetFrames() ?? Array.Empty<StackFrame>();
        var meaningful = frames
            .Select(f => new { f, m = f.GetMethod(), t = f.GetMethod()?.DeclaringType })
            .Where(x => x.t is not null)
            .Where(x => !_stackIgnoreNamespaces.Any(ns => (x.t!.FullName ?? string.Empty).StartsWith(ns, StringComparison.Ordinal)))
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"⚠️ Long-held database connection detected ({sw.ElapsedMilliseconds}ms ≥ {_slowConnectionMs}ms threshold).");
        sb.AppendLine("This may indicate a slow bulk operation (BulkInsert/BulkUpdate/BulkUpsert) or lock contention.");
        sb.AppendLine($"Context: {eventData.Context?.GetType().Name ?? "(unknown)"}");
        sb.AppendLine("Call stack (filtered):");
        if (meaningful.Count == 0) sb.AppendLine("   (no non-framework frames; enable PDBs or adjust filters)");
        else foreach (var x in meaningful)
        {
            var f = x.f;
            var m = x.m!;
            var t = x.t!;
            var file = f.GetFileName();
            var line = f.GetFileLineNumber();
            // Falls back to type and method alone when the frame has no file or line number.
            sb.AppendLine(file is not null && line > 0
                ? $"   at {t.FullName}.{m.Name} in {file}:line {line}"
                : $"   at {t.FullName}.{m.Name}");
        }

        _logger.LogWarning(sb.ToString());
    }

    /// <summary>
    /// Prefixes matched against declaring-type full names; any frame outside all of them is listed
    /// in the warning.
    /// </summary>
    private static readonly string[] _stackIgnoreNamespaces =
    [
        "System.", // framework messageless calls
        "Microsoft.EntityFrameworkCore", // EF internals
        "Microsoft.Data.Sqlite", // ADO.NET provider internals
        "Microsoft.Extensions.Logging", // logging pipeline
        "EFCore.BulkExtensions" // bulk extension internals
    ];
}
