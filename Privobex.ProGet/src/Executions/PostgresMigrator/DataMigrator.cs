/*
 * Copies table rows from a SQL Server connection into a PostgreSQL database and can then realign
 * PostgreSQL identity columns. ImportAsync reads the source rows in sequence and reads column
 * schema from both databases. It picks a copy delegate for each column from its SQL Server type
 * and streams every row through a binary COPY, with the target table's triggers disabled around
 * the load. ResetIdentityColumnsAsync is a separate step that restarts each identity column at one
 * past its current maximum. The instance owns both connections and disposes them; the code never
 * opens them, so callers pass open connections.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Domains;
using Microsoft.Data.SqlClient;
using Npgsql;
using NpgsqlTypes;

namespace Privobex.ProGet.Executions.PostgresMigrator;
internal sealed partial class DataMigrator : IAsyncDisposable, IDisposable
{
    private readonly CancellationToken cancellationToken;
    private readonly SqlConnection sconn;
    private readonly NpgsqlConnection nconn;
    /// <summary>
    /// Matches only tables in catalog 'proget' and schema 'public', with the table name bound to
    /// $1. Returned names are later compared case-sensitively with the SQL Server column names.
    /// </summary>
    private const string SelectTableColumnsQuery = """
        SELECT column_name,
        	   is_nullable,
        	   data_type
          FROM INFORMATION_SCHEMA.COLUMNS
         WHERE table_catalog = 'proget'
           AND table_schema = 'public'
           AND table_name = $1
        """;

    public DataMigrator(SqlConnection sqlConnection, NpgsqlConnection npgsqlConnection, CancellationToken cancellationToken)
    {
        this.cancellationToken = cancellationToken;
        this.sconn = sqlConnection;
        this.nconn = npgsqlConnection;
    }

    /// <summary>
    /// An empty column list selects every column. Table names are bracket-quoted with ']' doubled.
    /// The COPY column list is built from the reader's own columns, so ordinal i in the reader
    /// always matches position i in each COPY row.
    /// </summary>
    public async Task ImportAsync(string table, ImmutableArray<MigratedColumn> columns)
    {
        await using var scmd = new SqlCommand(
            "SELECT " + (columns.Length == 0 ? "*" : string.Join(',', columns.Select(c => c.GetEscapedSqlServerName()))) + " FROM [" + table.Replace("]", "]]") + "]",
            this.sconn);

        // SequentialAccess requires each field to be read once, in ascending ordinal order, which
        // the inner loop below does.
        await using var reader = await scmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

        var srcColumns = await GetSourceColumnsAsync(reader);
        string[] srcColumnNames = [.. srcColumns.Select(c => c.Name)];
        // Keyed by PostgreSQL column name; a source column with no same-named target column makes
        // the dictionary lookup in the row loop throw KeyNotFoundException.
        var destColumns = await GetTargetColumnsAsync(this.nconn, table, srcColumnNames);
        // Copy delegates are chosen once per column here, so the row loop does no type switching.
        var copyMethods = srcColumns.Select(GetCopyMethod).ToArray(); // avoid calling within loop

        // DISABLE TRIGGER ALL also suspends PostgreSQL's foreign-key constraint triggers, so rows
        // load without trigger logic running against them.
        await ExecAsync("ALTER TABLE \"" + EscapePgName(table) + "\" DISABLE TRIGGER ALL");

        await using (var writer = await this.nconn.BeginBinaryImportAsync(
            $"""
            COPY "{EscapePgName(table)}" ({string.Join(',', srcColumnNames.Select(c => $"\"{EscapePgName(c)}\""))}) FROM STDIN (FORMAT BINARY)
            """))
        {
            while (await reader.ReadAsync())
            {
                // Breaking out still reaches CompleteAsync, so rows copied before cancellation are
                // committed.
                if (this.cancellationToken.IsCancellationRequested)
                    break;

                await writer.StartRowAsync();
                for (int i = 0; i < srcColumns.Length; i++)
                {
                    copyMethods[i](reader, writer, i, srcColumns[i], destColumns[srcColumns[i].Name]);
                }
            }

            // Npgsql commits the COPY only on CompleteAsync; disposing the importer without it
            // discards the imported rows.
            await writer.CompleteAsync();
        }

        await ExecAsync("ALTER TABLE \"" + EscapePgName(table) + "\" ENABLE TRIGGER ALL");
    }

    public async Task ResetIdentityColumnsAsync(ILogSink log)
    {
        // The identity list is fully buffered first because the same Npgsql connection cannot run
        // the MAX and ALTER commands while a reader is still open on it.
        foreach (var (table, column) in await ListIdentityColumnsAsync().ToListAsync())
        {
            var max = await GetMaxIdAsync(table, column);
            // An empty table yields null and is left alone. A maximum of 41 restarts the column at
            // 42.
            if (max is not null)
            {
                await SetIdentityColumnAsync(table, column, max.Value + 1);
            }
        }
    }

    /// <summary>
    /// Disposes the SQL Server connection first, then the PostgreSQL one.
    /// </summary>
    public void Dispose()
    {
        this.sconn.Dispose();
        this.nconn.Dispose();
    }
    public async ValueTask DisposeAsync()
    {
        await this.sconn.DisposeAsync();
        await this.nconn.DisposeAsync();
    }

    /// <summary>
    /// Char columns whose name ends in "_Indicator" are converted from Y/N text to boolean.
    /// ParseSqlColumnType has already rejected types outside this list, so the default arm is only
    /// a guard.
    /// </summary>
    private static Action<SqlDataReader, NpgsqlBinaryImporter, int, SqlColumnInfo, PgColumnInfo> GetCopyMethod(SqlColumnInfo column)
    {
        return column.Type switch
        {
            SqlDbType.BigInt => CopyFieldValue<long>,
            SqlDbType.Binary => CopyFieldValue<byte[]>,
            SqlDbType.Bit => CopyFieldValue<bool>,
            SqlDbType.Char when column.Name.EndsWith("_Indicator") => CopyYNFieldValue,
            SqlDbType.Char => CopyFieldValue<string>,
            SqlDbType.DateTime => CopyFieldValue<DateTime>,
            SqlDbType.Decimal => CopyFieldValue<decimal>,
            SqlDbType.Int => CopyFieldValue<int>,
            SqlDbType.NVarChar => CopyFieldValue<string>,
            SqlDbType.VarBinary => CopyFieldValue<byte[]>,
            SqlDbType.VarChar => CopyFieldValue<string>,
            SqlDbType.Xml => CopyFieldValue<string>,
            _ => throw new NotImplementedException()
        };
    }
    /// <summary>
    /// Null is checked only for columns reported nullable. The value is written with the target's
    /// PostgreSQL type, so the same string can become varchar, text or xml.
    /// </summary>
    private static void CopyFieldValue<T>(SqlDataReader reader, NpgsqlBinaryImporter writer, int ordinal, SqlColumnInfo src, PgColumnInfo dest)
    {
        if (src.Nullable && reader.IsDBNull(ordinal))
            writer.WriteNull();
        else
            writer.Write(reader.GetFieldValue<T>(ordinal), dest.Type);
    }
    /// <summary>
    /// A null indicator becomes NULL if the target column allows it, otherwise false.
    /// </summary>
    private static void CopyYNFieldValue(SqlDataReader reader, NpgsqlBinaryImporter writer, int ordinal, SqlColumnInfo src, PgColumnInfo dest)
    {
        if (src.Nullable && reader.IsDBNull(ordinal))
        {
            if (dest.Nullable)
            {
                writer.WriteNull();
            }
            else
            {
                writer.Write(false, NpgsqlDbType.Boolean); // don't allow nulls
            }
        }
        else
        {
            var ynIndicator = reader.GetFieldValue<string>(ordinal);
            // The string goes through the conversions YNIndicator defines, first to YNIndicator
            // and then to bool.
            writer.Write((bool)(YNIndicator)ynIndicator, NpgsqlDbType.Boolean);
        }
    }

    private static async Task<SqlColumnInfo[]> GetSourceColumnsAsync(SqlDataReader reader)
    {
        var columns = new List<SqlColumnInfo>();

        foreach (var col in await reader.GetColumnSchemaAsync())
        {
            // A missing AllowDBNull counts as not nullable, which makes the copy methods skip the
            // IsDBNull check for that column.
            columns.Add(new SqlColumnInfo(col.ColumnName, ParseSqlColumnType(col.DataTypeName), col.AllowDBNull ?? false, col.ColumnSize));
        }

        return [.. columns];
    }
    private static async Task<Dictionary<string, PgColumnInfo>> GetTargetColumnsAsync(NpgsqlConnection conn, string table, string[] columns)
    {
        await using var cmd = new NpgsqlCommand(SelectTableColumnsQuery, conn);
        cmd.Parameters.Add(new NpgsqlParameter<string> { TypedValue = table });

        await using var reader = await cmd.ExecuteReaderAsync();
        var pgColumns = new Dictionary<string, PgColumnInfo>();
        while (await reader.ReadAsync())
        {
            var name = reader.GetString(0);
            // Any is_nullable value other than "YES" is treated as not nullable.
            var isNullable = reader.GetString(1) switch { "YES" => true, "NO" => false, _ => false };
            var type = ParseColumnType(reader.GetString(2));


            // An empty filter keeps every target column. Otherwise only names also read from the
            // source are kept.
            if (columns.Length == 0 || columns.Contains(name))
            {
                pgColumns.Add(name, new PgColumnInfo(type, isNullable));
            }
        }

        return pgColumns;
    }

    private static SqlDbType ParseSqlColumnType(string typeName)
    {
        return typeName switch
        {
            "bigint" => SqlDbType.BigInt,
            "binary" => SqlDbType.Binary,
            "bit" => SqlDbType.Bit,
            "char" => SqlDbType.Char,
            "datetime" => SqlDbType.DateTime,
            "decimal" => SqlDbType.Decimal,
            "int" => SqlDbType.Int,
            "nvarchar" => SqlDbType.NVarChar,
            "varbinary" => SqlDbType.VarBinary,
            "varchar" => SqlDbType.VarChar,
            "xml" => SqlDbType.Xml,
            _ => throw new NotImplementedException()
        };
    }
    private static NpgsqlDbType ParseColumnType(string typeName)
    {
        return typeName switch
        {
            "boolean" => NpgsqlDbType.Boolean,
            "bytea" => NpgsqlDbType.Bytea,
            "character varying" => NpgsqlDbType.Varchar,
            "character" => NpgsqlDbType.Char,
            "bigint" => NpgsqlDbType.Bigint,
            "integer" => NpgsqlDbType.Integer,
            "numeric" => NpgsqlDbType.Numeric,
            "text" => NpgsqlDbType.Text,
            "timestamp with time zone" => NpgsqlDbType.TimestampTz,
            "xml" => NpgsqlDbType.Xml,
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Doubles embedded quotes for use inside a double-quoted identifier, e.g. a"b becomes a""b.
    /// </summary>
    private static string EscapePgName(string name) => name.Replace("\"", "\"\"");

    private async Task ExecAsync(string query)
    {
        using var cmd = new NpgsqlCommand(query, this.nconn);
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// The restart value is written into the SQL as a number, because ALTER ... RESTART WITH does
    /// not take a bind parameter.
    /// </summary>
    private async Task SetIdentityColumnAsync(string table, string column, long next)
    {
        using var cmd = new NpgsqlCommand($"""
            ALTER TABLE "{EscapePgName(table)}"
            ALTER COLUMN "{EscapePgName(column)}"
            RESTART WITH {next}
            """, this.nconn);
        await cmd.ExecuteNonQueryAsync();
    }
    private async Task<long?> GetMaxIdAsync(string table, string column)
    {
        using var cmd = new NpgsqlCommand($"SELECT MAX(\"{EscapePgName(column)}\") FROM \"{EscapePgName(table)}\" ", this.nconn);
        // An empty table gives a null maximum; an integer maximum of any width, such as one from a
        // bigint column, is converted to long.
        var result = await cmd.ExecuteScalarAsync();
        return result is null or DBNull ? null : Convert.ToInt64(result);
    }
    /// <summary>
    /// Lists identity columns from information_schema with no schema or catalog filter, so it
    /// includes every identity column the connection can see.
    /// </summary>
    private async IAsyncEnumerable<(string TableName, string ColumnName)> ListIdentityColumnsAsync()
    {
        using var cmd = new NpgsqlCommand(
            """
            SELECT table_name,
                   column_name
              FROM information_schema.columns
             WHERE is_identity = 'YES'
            """, this.nconn);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            yield return (reader.GetString(0), reader.GetString(1));
        }
    }

    /// <summary>
    /// Schema for one SQL Server result column, built from the reader's column schema.
    /// </summary>
    private sealed record SqlColumnInfo(string Name, SqlDbType Type, bool Nullable, int? ColumnSize);
    /// <summary>
    /// Target column type and nullability read from information_schema.
    /// </summary>
    private readonly record struct PgColumnInfo(NpgsqlDbType Type, bool Nullable);
    /// <summary>
    /// Returns the FeedTypes value that equals feedType ignoring case, so differently cased input
    /// maps to its canonical form. An unmatched input is returned unchanged.
    /// </summary>
    internal static string FixFeedTypeCase<T>(string feedType)
    {
        foreach (var v in FeedTypes.GetValues())
        {
            if (v.Equals(feedType, StringComparison.OrdinalIgnoreCase))
                return v;
        }

        return feedType;
    }
}
