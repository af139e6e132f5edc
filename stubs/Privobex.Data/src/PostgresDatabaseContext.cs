// Stand-in for the maker's database layer (Privobex.Data): stored procedure calls on PostgreSQL.

using System.Collections;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace Privobex.Data;

/// <summary>
/// Calls each stored procedure as the PostgreSQL function or procedure of the same name (quoted,
/// case kept), passing the arguments in named notation by their names without the @:
/// <c>SELECT * FROM "Feeds_GetFeed"("Feed_Id" =&gt; $1)</c> for a function and
/// <c>CALL "Configuration_SetValue"("Key_Name" =&gt; $1, "Value_Text" =&gt; $2)</c> for a procedure.
/// InputOutput arguments are read back from the columns of the same name in the returned row; a
/// ReturnValue argument from its own column or else the first one. A function that returns
/// refcursor values gives one result set per cursor, in order. A table-valued argument is sent as
/// a JSON array of objects, one per row, keyed by the row's property names. Dates are sent as
/// timestamptz (UTC), YNIndicator as "Y"/"N" text, which PostgreSQL also reads as a boolean.
/// </summary>
public abstract class PostgresDatabaseContext : DatabaseContext
{
    protected PostgresDatabaseContext(bool keepConnection)
        : base(keepConnection)
    {
    }

    protected override DbConnection CreateConnection() => new NpgsqlConnection(this.GetConnectionString());
    protected override IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection)
    {
        return new PostgresCommand(storedProcName, parameters.ToArray(), (NpgsqlConnection)connection);
    }

    private sealed class PostgresCommand(string name, GenericDbParameter[] args, NpgsqlConnection connection) : IGenericDbCommand
    {
        /// <summary>
        /// Whether each routine is a procedure and whether it returns cursors, by database and name.
        /// </summary>
        private static readonly ConcurrentDictionary<(string, string), (bool IsProcedure, bool ReturnsCursors)> routines = new();

        private NpgsqlCommand? command;
        private NpgsqlBatch? fetchBatch;
        private NpgsqlTransaction? transaction;
        private NpgsqlTransaction? outerTransaction;
        private int timeout = 30;

        public async Task ExecuteNonQueryAsync(bool async)
        {
            await using var reader = await this.ExecuteReaderAsync(async).ConfigureAwait(false);
            if (!(async ? await reader.ReadAsync().ConfigureAwait(false) : reader.Read()))
                return;

            foreach (var arg in args)
            {
                if (!arg.IsOutput)
                    continue;

                int ordinal = -1;
                for (int i = 0; i < reader.FieldCount && ordinal < 0; i++)
                {
                    if (string.Equals(reader.GetName(i), arg.BareName, StringComparison.OrdinalIgnoreCase))
                        ordinal = i;
                }

                if (ordinal < 0 && arg.Direction == System.Data.ParameterDirection.ReturnValue)
                    ordinal = 0;
                if (ordinal >= 0)
                    arg.Value = reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);
            }
        }
        public async Task<DbDataReader> ExecuteReaderAsync(bool async)
        {
            var (isProcedure, returnsCursors) = await GetRoutineAsync(connection, name, async).ConfigureAwait(false);

            var sql = new StringBuilder(isProcedure ? "CALL " : "SELECT * FROM ").Append(Quote(name)).Append('(');
            this.command = new NpgsqlCommand { Connection = connection, Transaction = this.outerTransaction, CommandTimeout = this.timeout };
            foreach (var arg in args)
            {
                // A function gives back its OUT and return values as columns; they are not passed in.
                if (arg.Direction == System.Data.ParameterDirection.ReturnValue || (!isProcedure && arg.Direction == System.Data.ParameterDirection.Output))
                    continue;

                if (this.command.Parameters.Count > 0)
                    sql.Append(", ");
                this.command.Parameters.Add(CreateParameter(arg));
                sql.Append(Quote(arg.BareName)).Append(" => $").Append(this.command.Parameters.Count);
            }

            this.command.CommandText = sql.Append(')').ToString();

            if (!returnsCursors)
                return async ? await this.command.ExecuteReaderAsync().ConfigureAwait(false) : this.command.ExecuteReader();

            // Cursors live until the end of the transaction, so it stays open until Dispose (unless
            // the context's own transaction is open: the cursors then live in that one).
            if (this.outerTransaction == null)
            {
                this.transaction = async ? await connection.BeginTransactionAsync().ConfigureAwait(false) : connection.BeginTransaction();
                this.command.Transaction = this.transaction;
            }
            this.fetchBatch = new NpgsqlBatch(connection, this.command.Transaction) { Timeout = this.timeout };
            await using (var cursors = async ? await this.command.ExecuteReaderAsync().ConfigureAwait(false) : this.command.ExecuteReader())
            {
                while (async ? await cursors.ReadAsync().ConfigureAwait(false) : cursors.Read())
                    this.fetchBatch.BatchCommands.Add(new NpgsqlBatchCommand("FETCH ALL FROM " + Quote(cursors.GetString(0))));
            }

            return async ? await this.fetchBatch.ExecuteReaderAsync().ConfigureAwait(false) : this.fetchBatch.ExecuteReader();
        }
        public void CopyOutputValues()
        {
        }
        public void Prepare(DbTransaction? transaction, int timeout)
        {
            this.outerTransaction = (NpgsqlTransaction?)transaction;
            this.timeout = timeout;
        }
        public void Dispose()
        {
            this.fetchBatch?.Dispose();
            this.command?.Dispose();
            if (this.transaction != null)
            {
                this.transaction.Commit();
                this.transaction.Dispose();
            }
        }

        private static async Task<(bool, bool)> GetRoutineAsync(NpgsqlConnection connection, string name, bool async)
        {
            var key = (connection.Database, name);
            if (routines.TryGetValue(key, out var routine))
                return routine;

            await using var cmd = new NpgsqlCommand("SELECT prokind = 'p', prorettype = 'refcursor'::regtype FROM pg_proc WHERE proname = $1 AND pg_function_is_visible(oid)", connection);
            cmd.Parameters.AddWithValue(name);
            await using var reader = async ? await cmd.ExecuteReaderAsync().ConfigureAwait(false) : cmd.ExecuteReader();
            if (!(async ? await reader.ReadAsync().ConfigureAwait(false) : reader.Read()))
                throw new InvalidOperationException($"The stored procedure \"{name}\" does not exist in the database.");

            routine = (reader.GetBoolean(0), reader.GetBoolean(1));
            routines[key] = routine;
            return routine;
        }

        /// <summary>
        /// Text values and nulls are sent untyped, so PostgreSQL gives them the type of the
        /// routine's parameter (text, char, xml, json, ...).
        /// </summary>
        private static NpgsqlParameter CreateParameter(GenericDbParameter arg)
        {
            if (arg.IsTable)
                return new NpgsqlParameter { Value = arg.Value is IEnumerable rows ? ToJson(rows) : DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown };

            return arg.ProviderValue switch
            {
                DBNull or string or char => new NpgsqlParameter { Value = arg.ProviderValue, NpgsqlDbType = NpgsqlDbType.Unknown },
                DateTime d => new NpgsqlParameter { Value = AsUtc(d), NpgsqlDbType = NpgsqlDbType.TimestampTz },
                var v => new NpgsqlParameter { Value = v }
            };
        }
        private static string ToJson(IEnumerable rows)
        {
            var columns = GenericDbParameter.GetColumns(rows);
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartArray();
                foreach (var row in rows)
                {
                    writer.WriteStartObject();
                    foreach (var column in columns)
                    {
                        writer.WritePropertyName(column.Name);
                        var value = GenericDbParameter.ToProviderValue(column.GetValue(row));
                        JsonSerializer.Serialize(writer, value switch { DBNull => null, DateTime d => AsUtc(d), _ => value });
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }

            return Encoding.UTF8.GetString(buffer.ToArray());
        }
        /// <summary>
        /// Dates are UTC (timestamptz); a date of unspecified kind is taken as UTC already.
        /// </summary>
        private static DateTime AsUtc(DateTime d) => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
