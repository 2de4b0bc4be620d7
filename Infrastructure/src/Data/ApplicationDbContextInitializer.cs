/*
 * Prepares the SQLite database at startup by clearing a leftover migration lock and then applying
 * EF Core migrations. Before MigrateAsync runs, a separate raw connection opens a serializable
 * transaction. In that transaction the code checks that the lock table exists, reads the Timestamp
 * of lock row 1 and normalizes it to UTC. The row is deleted only when its age reaches the stale
 * threshold. Every path that leaves the lock in place still commits, which ends the transaction.
 * SQLite errors during this repair are logged and swallowed so migration is still attempted, while
 * any failure in the overall run is logged and rethrown to the caller.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Infrastructure.Data;

public class ApplicationDbContextInitializer
{
    /// <summary>
    /// The age check uses `&lt;`, so a lock exactly five minutes old counts as stale. For example,
    /// a lock stamped 10:00:00 is still kept at 10:04:59 (age 299s) and is removed at 10:05:00 (age
    /// 300s).
    /// </summary>
    private static readonly TimeSpan MigrationLockStaleAfter = TimeSpan.FromMinutes(5);
    /// <summary>
    /// This value serves as both the connection DefaultTimeout and each command's CommandTimeout.
    /// It is converted to whole seconds, here 5.
    /// </summary>
    private static readonly TimeSpan MigrationLockCommandTimeout = TimeSpan.FromSeconds(5);
    private const string MigrationLockTableName = "__EFMigrationsLock";
    /// <summary>
    /// Only the lock row with this Id is read and deleted.
    /// </summary>
    private const int MigrationLockId = 1;

    private readonly ILogger<ApplicationDbContextInitializer> _logger;
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// The clock is injected so that the lock-age comparison can run against a controlled time
    /// source.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public ApplicationDbContextInitializer(
        ILogger<ApplicationDbContextInitializer> logger,
        ApplicationDbContext context,
        TimeProvider timeProvider)
    {
        _logger = logger;
        _context = context;
        _timeProvider = timeProvider;
    }

    public async Task InitialiseAsync(CancellationToken cancellationToken = default)
    {
        // The repair runs before MigrateAsync so that a lock row left by an interrupted run is
        // removed before migration tries to take the lock. Any exception is logged and rethrown,
        // so startup fails.
        try
        {
            await RepairStaleMigrationLockAsync(cancellationToken);
            await _context.Database.MigrateAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while initializing the database.");
            throw;
        }
    }

    private async Task RepairStaleMigrationLockAsync(CancellationToken cancellationToken)
    {
        // The context's connection string is used to open an independent SqliteConnection rather
        // than reusing the context's own connection.
        var connectionString = _context.Database.GetConnectionString();
        // When the connection string is null or blank, the repair is skipped with a warning and
        // MigrateAsync still runs.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            _logger.LogWarning("Unable to inspect EF migration lock because the database connection string is empty.");
            return;
        }

        try
        {
            await using var connection = new SqliteConnection(connectionString);
            connection.DefaultTimeout = (int)MigrationLockCommandTimeout.TotalSeconds;
            await connection.OpenAsync(cancellationToken);

            // Serializable isolation keeps the existence check, timestamp read, age check and
            // delete inside one transaction.
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);

            var tableExists = await MigrationLockTableExistsAsync(connection, transaction, cancellationToken);
            if (!tableExists)
            {
                // Every early exit commits the transaction that has done nothing but read, which
                // ends it cleanly before disposal.
                await transaction.CommitAsync(cancellationToken);
                return;
            }

            object? timestampValue = await GetMigrationLockTimestampAsync(connection, transaction, cancellationToken);

            // ExecuteScalar returns null when no row 1 exists and DBNull when its Timestamp is
            // NULL. In both cases there is no lock age to judge.
            if (timestampValue is null || timestampValue == DBNull.Value)
            {
                await transaction.CommitAsync(cancellationToken);
                return;
            }

            // An unparseable timestamp means the lock's age is unknown, so the row is left in
            // place rather than deleted.
            if (!TryReadMigrationLockTimestamp(timestampValue, out var lockTimestamp))
            {
                _logger.LogWarning(
                    "EF migration lock row exists but its timestamp could not be parsed. Leaving the lock in place.");

                await transaction.CommitAsync(cancellationToken);
                return;
            }

            var now = _timeProvider.GetUtcNow();
            // A timestamp later than the current clock would give a negative age, so the lock is
            // kept.
            if (lockTimestamp > now)
            {
                _logger.LogWarning(
                    "EF migration lock timestamp {LockTimestamp} is in the future. Leaving the lock in place.",
                    lockTimestamp);

                await transaction.CommitAsync(cancellationToken);
                return;
            }

            var lockAge = now - lockTimestamp;
            if (lockAge < MigrationLockStaleAfter)
            {
                _logger.LogWarning(
                    "EF migration lock is {LockAgeSeconds}s old, below stale threshold {StaleThresholdSeconds}s. Leaving the lock in place.",
                    lockAge.TotalSeconds,
                    MigrationLockStaleAfter.TotalSeconds);

                await transaction.CommitAsync(cancellationToken);
                return;
            }

            // The delete and the commit happen inside the same transaction. The log is written
            // only after the commit and only when a row was actually removed, since removedRows is
            // 0 if the row is already gone.
            var removedRows = await DeleteMigrationLockAsync(connection, transaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            if (removedRows > 0)
            {
                _logger.LogWarning(
                    "Removed stale EF migration lock from {LockTimestamp}. Lock age: {LockAgeSeconds}s.",
                    lockTimestamp,
                    lockAge.TotalSeconds);
            }
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is caught, so cancellation and other errors propagate to
            // InitialiseAsync, which logs and rethrows them.
            _logger.LogWarning(
                ex,
                "Unable to inspect or repair EF migration lock before database initialization.");
        }
    }

    /// <summary>
    /// Looks up sqlite_master for a table with the lock table name. ExecuteScalar returns null when
    /// no row matches, so a non-null result means the table exists.
    /// </summary>
    private static async Task<bool> MigrationLockTableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(
            connection,
            transaction,
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $tableName LIMIT 1;");

        command.Parameters.AddWithValue("$tableName", MigrationLockTableName);

        var exists = await command.ExecuteScalarAsync(cancellationToken);
        return exists is not null;
    }

    /// <summary>
    /// Returns the raw Timestamp value, which is null when the row is missing, DBNull when the
    /// column is NULL, and otherwise the provider's value for TryReadMigrationLockTimestamp to
    /// interpret.
    /// </summary>
    private static async Task<object?> GetMigrationLockTimestampAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(
            connection,
            transaction,
            "SELECT \"Timestamp\" FROM \"__EFMigrationsLock\" WHERE \"Id\" = $id LIMIT 1;");

        command.Parameters.AddWithValue("$id", MigrationLockId);

        return await command.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the number of deleted rows, which is 0 or 1 because Id identifies a single lock row.
    /// </summary>
    private static async Task<int> DeleteMigrationLockAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(
            connection,
            transaction,
            "DELETE FROM \"__EFMigrationsLock\" WHERE \"Id\" = $id;");

        command.Parameters.AddWithValue("$id", MigrationLockId);

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Each command is bound to the shared transaction, because Microsoft.Data.Sqlite rejects
    /// commands on a connection that has an open transaction unless that transaction is set on
    /// them.
    /// </summary>
    private static SqliteCommand CreateCommand(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string commandText)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        command.CommandTimeout = (int)MigrationLockCommandTimeout.TotalSeconds;
        return command;
    }

    /// <summary>
    /// Normalizes the value to UTC. A DateTimeOffset is converted to UTC. A DateTime has its kind
    /// relabelled as Utc without shifting its clock value. Text is parsed with the invariant
    /// culture, with no offset read as UTC and an explicit offset converted, so text ending in
    /// +02:00 becomes two hours earlier in UTC.
    /// </summary>
    private static bool TryReadMigrationLockTimestamp(object value, out DateTimeOffset timestamp)
    {
        switch (value)
        {
            case DateTimeOffset dateTimeOffset:
                timestamp = dateTimeOffset.ToUniversalTime();
                return true;
            case DateTime dateTime:
                timestamp = new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc));
                return true;
            case string text:
                return DateTimeOffset.TryParse(
                    text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out timestamp);
            // Any other type is converted to invariant text and parsed the same way. A failed
            // parse returns false and leaves timestamp at its default.
            default:
                {
                    var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    return DateTimeOffset.TryParse(
                        text,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out timestamp);
                }
        }
    }
}
