// Stand-in for the EFCore.BulkExtensions package, which is not served here: the bulk methods that the
// program calls, written straight to the database with SQL built from the EF model. Like the package,
// they bypass the change tracker, SaveChanges and its interceptors, and run in one transaction.
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace EFCore.BulkExtensions;

/// <summary>
/// Carries only two of the package's options. The package's BulkConfig has many more, such as a
/// batch size, and none of those can be set here.
/// </summary>
public class BulkConfig
{
    /// <summary>
    /// The properties that an update writes; all non-key properties when null.
    /// </summary>
    public List<string>? PropertiesToInclude { get; set; }

    /// <summary>
    /// Writes the generated keys of inserted rows back to the entities.
    /// </summary>
    public bool SetOutputIdentity { get; set; }
}

public static class DbContextBulkExtensions
{
    private enum Operation { Insert, Update, InsertOrUpdate, Delete, Read }

    public static Task BulkInsertAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
        => RunAsync(context, entities, Operation.Insert, bulkConfig, progress, type, cancellationToken);

    public static Task BulkUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
        => RunAsync(context, entities, Operation.Update, bulkConfig, progress, type, cancellationToken);

    public static Task BulkInsertOrUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
        => RunAsync(context, entities, Operation.InsertOrUpdate, bulkConfig, progress, type, cancellationToken);

    public static Task BulkDeleteAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
        => RunAsync(context, entities, Operation.Delete, bulkConfig, progress, type, cancellationToken);

    /// <summary>
    /// Fills the given entities with the stored values of the rows that have their keys.
    /// </summary>
    public static Task BulkReadAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null,
        Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
        => RunAsync(context, entities, Operation.Read, bulkConfig, progress, type, cancellationToken);

    private static async Task RunAsync<T>(DbContext context, IList<T> entities, Operation operation, BulkConfig? config,
        Action<decimal>? progress, Type? type, CancellationToken cancellationToken) where T : class
    {
        if (entities.Count == 0)
        {
            return;
        }

        var entityType = context.Model.FindEntityType(type ?? typeof(T))
                         ?? throw new InvalidOperationException($"{typeof(T).Name} is not part of the model.");
        var table = StoreObjectIdentifier.Table(entityType.GetTableName()!, entityType.GetSchema());
        // Single() throws on a composite primary key, which the package supports, so every entity
        // type passed here needs exactly one key column.
        var key = entityType.FindPrimaryKey()!.Properties.Single();
        var columns = entityType.GetProperties().Where(p => p.PropertyInfo != null || p.FieldInfo != null).ToList();
        // PropertiesToInclude narrows only plain updates here. Inserts and the update half of
        // InsertOrUpdate write every non-key column, whereas the package applies the list to
        // inserts as well.
        var written = columns.Where(p => p != key &&
            (config?.PropertiesToInclude == null || operation != Operation.Update || config.PropertiesToInclude.Contains(p.Name))).ToList();

        var database = context.Database;
        var ownsConnection = database.GetDbConnection().State != System.Data.ConnectionState.Open;
        if (ownsConnection)
        {
            await database.OpenConnectionAsync(cancellationToken);
        }

        var outerTransaction = database.CurrentTransaction?.GetDbTransaction();
        var transaction = outerTransaction ?? await database.GetDbConnection().BeginTransactionAsync(cancellationToken);
        try
        {
            // Sends one statement per entity, whereas the package copies rows in batches, so each
            // row costs one round trip.
            for (var i = 0; i < entities.Count; i++)
            {
                await using var command = database.GetDbConnection().CreateCommand();
                command.Transaction = transaction;
                var entity = entities[i];
                var keyValue = key.GetGetter().GetClrValue(entity);
                var generateKey = operation is Operation.Insert or Operation.InsertOrUpdate &&
                                  key.ValueGenerated != ValueGenerated.Never && key.ClrType.IsValueType &&
                                  Equals(keyValue, Activator.CreateInstance(key.ClrType));
                command.CommandText = BuildSql(command, entity, operation, table, key, generateKey ? written : columns, written);
                if (operation == Operation.Read)
                {
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    if (await reader.ReadAsync(cancellationToken))
                    {
                        for (var c = 0; c < columns.Count; c++)
                        {
                            SetValue(columns[c], entity, reader.IsDBNull(c) ? null : reader.GetValue(c));
                        }
                    }
                }
                else if (generateKey && (config?.SetOutputIdentity ?? false))
                {
                    SetValue(key, entity, await command.ExecuteScalarAsync(cancellationToken));
                }
                else
                {
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }

                progress?.Invoke((decimal)(i + 1) / entities.Count);
            }

            if (outerTransaction == null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch
        {
            if (outerTransaction == null)
            {
                await transaction.RollbackAsync(CancellationToken.None);
            }

            throw;
        }
        finally
        {
            if (outerTransaction == null)
            {
                await transaction.DisposeAsync();
            }

            if (ownsConnection)
            {
                await database.CloseConnectionAsync();
            }
        }
    }

    private static string BuildSql(DbCommand command, object entity, Operation operation, StoreObjectIdentifier table,
        IProperty key, List<IProperty> insertColumns, List<IProperty> updateColumns)
    {
        string Column(IProperty property) => $"\"{property.GetColumnName(table)}\"";
        string Parameter(IProperty property)
        {
            var name = "@p" + command.Parameters.Count;
            command.Parameters.Add(property.GetRelationalTypeMapping()
                .CreateParameter(command, name, property.GetGetter().GetClrValue(entity), property.IsNullable));
            return name;
        }

        var tableName = $"\"{table.Name}\"";
        var where = $" WHERE {Column(key)} = {Parameter(key)}";
        switch (operation)
        {
            case Operation.Update:
                return $"UPDATE {tableName} SET {string.Join(", ", updateColumns.Select(p => $"{Column(p)} = {Parameter(p)}"))}{where}";
            case Operation.Delete:
                return $"DELETE FROM {tableName}{where}";
            case Operation.Read:
                return $"SELECT {string.Join(", ", insertColumns.Select(Column))} FROM {tableName}{where}";
        }

        command.Parameters.Clear();
        var insert = $"INSERT INTO {tableName} ({string.Join(", ", insertColumns.Select(Column))}) " +
                     $"VALUES ({string.Join(", ", insertColumns.Select(Parameter))})";
        // ON CONFLICT, excluded and RETURNING are SQLite and PostgreSQL syntax, so this stub runs
        // only on such databases. The package has a separate path for each provider it supports,
        // SQL Server among them.
        if (operation == Operation.InsertOrUpdate && insertColumns.Contains(key))
        {
            insert += $" ON CONFLICT({Column(key)}) DO UPDATE SET {string.Join(", ", updateColumns.Select(p => $"{Column(p)} = excluded.{Column(p)}"))}";
        }

        return insert + $" RETURNING {Column(key)}";
    }

    private static void SetValue(IProperty property, object entity, object? value)
    {
        var converter = property.GetTypeMapping().Converter;
        value = value == null ? null : converter != null ? converter.ConvertFromProvider(value) : value;
        var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        value = value == null || clrType.IsInstanceOfType(value) ? value
            : clrType.IsEnum ? Enum.ToObject(clrType, value) : Convert.ChangeType(value, clrType);
        if (property.PropertyInfo?.SetMethod != null)
        {
            property.PropertyInfo.SetValue(entity, value);
        }
        else
        {
            (property.FieldInfo ?? property.PropertyInfo!.DeclaringType!.GetField($"<{property.Name}>k__BackingField",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))?.SetValue(entity, value);
        }
    }
}
