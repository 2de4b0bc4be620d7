/*
 * Times every async reader, scalar and non-query command EF Core issues, and logs warnings for
 * slow writes and for reads whose SQLite plan looks unoptimized. Each async executing override
 * hands a delegate to ExecWithPlanAsync, which runs the command itself and returns the result
 * suppressed so EF Core does not execute it again, unless an earlier interceptor already supplied
 * one. Commands are classified by their leading keyword. Slow reads, or all reads when
 * alwaysExplain is set, are re-run as EXPLAIN QUERY PLAN and the plan text is scored by
 * AnalyzePlan. Analysis failures are logged at debug level and never change the returned result.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text;

using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;


namespace Infrastructure.Data.Interceptors;

public sealed class SqliteQueryPlanWarningInterceptor(ILogger<SqliteQueryPlanWarningInterceptor> logger, int explainOnOverMs = 15, int slowWriteMs = 50, bool alwaysExplain = false) : DbCommandInterceptor
{
    private readonly ILogger<SqliteQueryPlanWarningInterceptor> _logger = logger;
    /// <summary>
    /// Defaults: reads taking 15 ms or longer are explained, and writes taking 50 ms or longer are
    /// reported.
    /// </summary>
    private readonly int _explainOnOverMs = explainOnOverMs;
    private readonly int _slowWriteMs = slowWriteMs;
    private readonly bool _alwaysExplain = alwaysExplain;

  public override async ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
    DbCommand command,
    CommandEventData eventData,
    InterceptionResult<DbDataReader> result,
    CancellationToken cancellationToken = default)
  {
    // When result already holds a value it is returned untouched and nothing executes; otherwise
    // SuppressWithResult makes EF Core use this reader instead of running the command.
    return await ExecWithPlanAsync(command, eventData, result,
        async () => result.HasResult ? result : InterceptionResult<DbDataReader>.SuppressWithResult(await command.ExecuteReaderAsync(cancellationToken)),
        cancellationToken);
  }

  public override async ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
      DbCommand command,
      CommandEventData eventData,
      InterceptionResult<object> result,
      CancellationToken cancellationToken = default)
  {
    return await ExecWithPlanAsync(command, eventData, result,
        async () => result.HasResult ? result : InterceptionResult<object>.SuppressWithResult((await command.ExecuteScalarAsync(cancellationToken))!),
        cancellationToken);
  }

  public override async ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
      DbCommand command,
      CommandEventData eventData,
      InterceptionResult<int> result,
      CancellationToken cancellationToken = default)
  {
    return await ExecWithPlanAsync(command, eventData, result,
        async () => result.HasResult ? result : InterceptionResult<int>.SuppressWithResult(await command.ExecuteNonQueryAsync(cancellationToken)),
        cancellationToken);
  }

  private async ValueTask<T> ExecWithPlanAsync<T>(
    DbCommand command,
    CommandEventData eventData,
    T passthrough,
    Func<Task<T>> next,
    CancellationToken ct)
  {
    // Leading whitespace is trimmed so classification sees the first keyword; a null CommandText
    // becomes empty and classifies as Other.
    var text = command.CommandText?.TrimStart() ?? string.Empty;
    var kind = ClassifyCommand(text);

    var sw = Stopwatch.StartNew();
    // The timing covers only the execute call; for readers, EF Core reads the rows after this
    // returns, so that time is not counted.
    var result = await next();
    sw.Stop();

    // Any exception from explaining or logging, cancellation included, is swallowed here so the
    // command result already obtained is still returned.
    try
    {
      if (kind == CommandKind.Read)
        await HandleReadCommandAsync(command, eventData, text, sw, ct);
      else if (kind == CommandKind.Write)
        HandleWriteCommand(command, eventData, text, sw);
    }
    catch (Exception ex)
    {
      if (_logger.IsEnabled(LogLevel.Debug))
        _logger.LogDebug(ex, "Query plan analysis failed; skipping.");
    }

    return result;
  }

  private async Task HandleReadCommandAsync(
    DbCommand command,
    CommandEventData eventData,
    string text,
    Stopwatch sw,
    CancellationToken ct)
  {
    // Example: with defaults, a 10 ms read returns here, while a 15 ms read, or any read when
    // alwaysExplain is true, is explained.
    if (!_alwaysExplain && sw.ElapsedMilliseconds < _explainOnOverMs)
      return;

    // The explain runs on the original connection and inside its transaction, so it sees the same
    // schema and uncommitted changes.
    await using var explain = command.Connection!.CreateCommand();
    explain.Transaction = command.Transaction;
    explain.CommandText = $"EXPLAIN QUERY PLAN {command.CommandText}";

    // Each parameter is cloned by name, value, type and size so the EXPLAIN text binds the same
    // placeholders as the original command.
    foreach (DbParameter p in command.Parameters)
    {
      var dup = explain.CreateParameter();
      dup.ParameterName = p.ParameterName;
      dup.Value = p.Value;
      dup.DbType = p.DbType;
      dup.Size = p.Size;
      explain.Parameters.Add(dup);
    }

    var lines = new List<string>();
    await using (var reader = await explain.ExecuteReaderAsync(ct))
    {
      // Plan text comes from a column named detail, matched in any case; if there is no such
      // column, the last column is read instead.
      var detailOrdinal = -1;
      for (var i = 0; i < reader.FieldCount; i++)
      {
        if (string.Equals(reader.GetName(i), "detail", StringComparison.OrdinalIgnoreCase))
        {
          detailOrdinal = i;
          break;
        }
      }

      while (await reader.ReadAsync(ct))
      {
        lines.Add(detailOrdinal >= 0 ? reader.GetString(detailOrdinal) : reader.GetString(reader.FieldCount - 1));
      }
    }

    var warnings = AnalyzePlan(lines);
    // A plan line that mentions an index or the integer primary key counts as index use; this
    // check is separate from the heuristics in AnalyzePlan.
    var usesIndex = lines.Any(l =>
        l.Contains("USING INDEX", StringComparison.OrdinalIgnoreCase) ||
        l.Contains("COVERING INDEX", StringComparison.OrdinalIgnoreCase) ||
        l.Contains("USING INTEGER PRIMARY KEY", StringComparison.OrdinalIgnoreCase));

    // Without alwaysExplain, any read reaching this point already took at least the threshold, so
    // the last condition makes it log. With alwaysExplain, a fast read logs only if a heuristic
    // fires or no index appears in its plan.
    if (warnings.Count > 0 || !usesIndex || sw.ElapsedMilliseconds >= _explainOnOverMs)
      LogWarning("Potentially unoptimized read query", command, eventData, sw, warnings, lines);
  }

  private void HandleWriteCommand(DbCommand command, CommandEventData eventData, string text, Stopwatch sw)
  {
    // Example: with the default 50 ms, a 49 ms write returns here, and a 50 ms write logs one
    // heuristic line and no plan.
    if (sw.ElapsedMilliseconds < _slowWriteMs)
      return;

    var warnings = new List<string>
    {
      $"Write command exceeded {_slowWriteMs}ms threshold ({sw.ElapsedMilliseconds}ms). " +
      "Check for missing indexes on WHERE/JOIN columns, large affected row counts, or lock contention."
    };
    LogWarning("Slow write command", command, eventData, sw, warnings, null);
  }

  private void LogWarning(
    string headline,
    DbCommand command,
    CommandEventData eventData,
    Stopwatch sw,
    List<string> warnings,
    List<string>? planLines)
  {
    // Skipping frame 1 drops LogWarning itself, and the rest are filtered against
    // _stackIgnoreNamespaces the same way as in the connection interceptor.
    var stack = new StackTrace(1, fNeedFileInfo: true);
    var frames = stack.GetFrames() ?? Array.Empty<StackFrame>();
    var meaningful = frames
        .Select(f => new { f, m = f.GetMethod(), t = f.GetMethod()?.DeclaringType })
        .Where(x => x.t is not null)
        .Where(x => !_stackIgnoreNamespaces.Any(ns => (x.t!.FullName ?? string.Empty).StartsWith(ns, StringComparison.Ordinal)))
        .ToList();

    var sb = new StringBuilder();
    sb.AppendLine($"⚠️ {headline}.");
    sb.AppendLine($"Duration: {sw.ElapsedMilliseconds}ms | Context: {eventData.Context?.GetType().Name ?? "(unknown)"} | Source: {eventData.CommandSource} | Method: {eventData.ExecuteMethod}");
    sb.AppendLine("Heuristics:");
    foreach (var w in warnings) sb.AppendLine("  - " + w);
    if (planLines is not null && planLines.Count > 0)
    {
      sb.AppendLine("Plan:");
      foreach (var l in planLines) sb.AppendLine("   " + l);
    }
    sb.AppendLine("SQL:");
    sb.AppendLine(command.CommandText);
    if (command.Parameters.Count > 0)
    {
      sb.AppendLine("Parameters:");
      // Parameter values are written out as they are, and a null value prints as NULL.
      foreach (DbParameter p in command.Parameters) sb.AppendLine($"   {p.ParameterName} = {p.Value ?? "NULL"}");
    }
    sb.AppendLine("Call stack (filtered):");
    if (meaningful.Count == 0) sb.AppendLine("   (no non-framework frames; enable PDBs or adjust filters)");
    else foreach (var x in meaningful)
      {
        var f = x.f;
        var m = x.m!;
        var t = x.t!;
        var file = f.GetFileName();
        var line = f.GetFileLineNumber();
        sb.AppendLine(file is not null && line > 0
            ? $"   at {t.FullName}.{m.Name} in {file}:line {line}"
            : $"   at {t.FullName}.{m.Name}");
      }

    _logger.LogWarning(sb.ToString());
  }

  /// <summary>
  /// Only the first keyword of the trimmed text decides, so a WITH clause feeding an UPDATE counts
  /// as a read; empty or unrecognised text is Other and is executed but never analysed.
  /// </summary>
  private static CommandKind ClassifyCommand(string text)
  {
    if (string.IsNullOrEmpty(text))
      return CommandKind.Other;

    if (text.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
      return CommandKind.Read;

    if (text.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
      return CommandKind.Write;

    return CommandKind.Other;
  }

  private static List<string> AnalyzePlan(IEnumerable<string> lines)
  {
    var issues = new List<string>();
    var list = lines.ToList();
    var joined = string.Join("\n", list);

    // The index checks look across the whole plan. Example: the lines "SCAN Orders" and "SEARCH
    // Users USING INDEX ix (Id=?)" yield the not-covering message, not the full-scan one.
    if (list.Any(l => l.Contains("SCAN ", StringComparison.OrdinalIgnoreCase) &&
                      !l.Contains("SCAN CONSTANT ROW", StringComparison.OrdinalIgnoreCase)))
    {
      var usedIndex = list.Any(l => l.Contains("USING INDEX", StringComparison.OrdinalIgnoreCase));
      var coveringIndex = list.Any(l => l.Contains("COVERING INDEX", StringComparison.OrdinalIgnoreCase));
      if (!usedIndex)
        issues.Add("Full scan detected (no index used). Consider an index for the WHERE/JOIN columns.");
      else if (!coveringIndex)
        issues.Add("Index used but not covering (extra table lookups likely). Consider adding needed columns to the index tail.");
    }

    // These checks search the joined text, so a match in any plan line adds each issue once.
    if (joined.Contains("USE TEMP B-TREE", StringComparison.OrdinalIgnoreCase))
      issues.Add("Temp B-Tree used for ORDER BY / GROUP BY. Consider an index matching the ORDER/GROUP pattern.");

    if (joined.Contains("SCAN SUBQUERY", StringComparison.OrdinalIgnoreCase))
      issues.Add("Subquery scan detected. Consider rewriting as a join or indexing the join keys.");

    return issues;
  }

  /// <summary>
  /// Unlike the connection interceptor's list, this one has no bulk-extension prefix, so frames
  /// from that library stay in the logged stack.
  /// </summary>
  private static readonly string[] _stackIgnoreNamespaces =
  [
      "System.", // messageless framework calls
    "Microsoft.EntityFrameworkCore", // EF Core internals
    "Microsoft.Data.Sqlite", // ADO.NET provider internals
    "Microsoft.Extensions.Logging" // logging pipeline
  ];

  private enum CommandKind
  {
    Read,
    Write,
    Other
  }
}
