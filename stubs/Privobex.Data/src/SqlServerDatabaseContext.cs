// Stand-in for the maker's database layer (Privobex.Data): stored procedure calls on SQL Server.

using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Privobex.Data;

/// <summary>
/// Calls each stored procedure by name with its @-named arguments; a table-valued argument is sent
/// as a structured parameter whose columns are the row type's properties.
/// </summary>
public abstract class SqlServerDatabaseContext : DatabaseContext
{
    protected SqlServerDatabaseContext(bool keepConnection)
        : base(keepConnection)
    {
    }

    protected override DbConnection CreateConnection() => new SqlConnection(this.GetConnectionString());
    protected override IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection)
    {
        return new SqlServerCommand(CreateSqlCommand(storedProcName, parameters, (SqlConnection)connection), parameters.ToArray());
    }

    internal static SqlCommand CreateSqlCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, SqlConnection connection)
    {
        var command = new SqlCommand(storedProcName, connection) { CommandType = CommandType.StoredProcedure };
        foreach (var arg in parameters)
        {
            if (arg.IsTable)
            {
                command.Parameters.Add(new SqlParameter(arg.Name, SqlDbType.Structured) { Value = arg.Value is IEnumerable rows ? ToDataTable(rows) : DBNull.Value });
            }
            else
            {
                var p = new SqlParameter { ParameterName = arg.Name, DbType = arg.DbType, Direction = arg.Direction, Value = arg.ProviderValue };
                if (arg.Size != 0)
                    p.Size = arg.Size;
                command.Parameters.Add(p);
            }
        }

        return command;
    }
    internal static void CopyOutputValues(SqlCommand command, GenericDbParameter[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].IsOutput)
                args[i].Value = command.Parameters[i].Value is DBNull ? null : command.Parameters[i].Value;
        }
    }

    private static DataTable ToDataTable(IEnumerable rows)
    {
        var columns = GenericDbParameter.GetColumns(rows);
        var table = new DataTable();
        foreach (var column in columns)
        {
            var type = Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType;
            table.Columns.Add(column.Name, type == typeof(YNIndicator) ? typeof(string) : type == typeof(VarBinaryInput) ? typeof(byte[]) : type);
        }

        foreach (var row in rows)
            table.Rows.Add([.. columns.Select(c => GenericDbParameter.ToProviderValue(c.GetValue(row)))]);

        return table;
    }

    private sealed class SqlServerCommand(SqlCommand command, GenericDbParameter[] args) : IGenericDbCommand
    {
        public async Task ExecuteNonQueryAsync(bool async)
        {
            if (async)
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            else
                command.ExecuteNonQuery();

            this.CopyOutputValues();
        }
        public async Task<DbDataReader> ExecuteReaderAsync(bool async) => async ? await command.ExecuteReaderAsync().ConfigureAwait(false) : command.ExecuteReader();
        public void CopyOutputValues() => SqlServerDatabaseContext.CopyOutputValues(command, args);
        public void Prepare(DbTransaction? transaction, int timeout)
        {
            command.Transaction = (SqlTransaction?)transaction;
            command.CommandTimeout = timeout;
        }
        public void Dispose() => command.Dispose();
    }
}
