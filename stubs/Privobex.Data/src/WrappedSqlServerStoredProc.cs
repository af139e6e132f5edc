// Stand-in for the maker's database layer (Privobex.Data): the older generated stored procedure
// wrappers, which call SQL Server directly.

using System.Data;
using Microsoft.Data.SqlClient;

namespace Privobex.Data;

/// <summary>
/// A stored procedure call built up with <see cref="AddParam"/> and run on the SQL Server named by
/// <see cref="ConnectionString"/>.
/// </summary>
public abstract class WrappedSqlServerStoredProc
{
    private readonly List<GenericDbParameter> args = [];

    protected WrappedSqlServerStoredProc()
    {
        this.StoredProcName = this.GetType().Name;
    }

    public static string? ConnectionString { get; set; }

    /// <summary>
    /// The procedure's name, which is the wrapper class's name.
    /// </summary>
    public string StoredProcName { get; }

    public void ExecuteNonQuery() => this.Run(cmd => cmd.ExecuteNonQuery());
    public DataTable ExecuteDataTable() => this.ExecuteDataSet().Tables[0];
    /// <summary>
    /// Reads every result set; they are named in order from <paramref name="tableNames"/>.
    /// </summary>
    public DataSet ExecuteDataSet(params string[] tableNames)
    {
        var dataSet = new DataSet();
        this.Run(
            cmd =>
            {
                using var adapter = new SqlDataAdapter(cmd);
                for (int i = 0; i < tableNames.Length; i++)
                    adapter.TableMappings.Add(i == 0 ? "Table" : "Table" + i, tableNames[i]);
                adapter.Fill(dataSet);
            }
        );
        return dataSet;
    }

    protected void AddParam(string name, System.Data.DbType type, int size, System.Data.ParameterDirection direction, object? value) => this.args.Add(new GenericDbParameter(name, type, size, direction, value));
    protected T GetParamVal<T>(string name) => (T)StrongDataReader.ConvertValue(this.args.First(a => a.Name == name).Value, typeof(T))!;

    private void Run(Action<SqlCommand> action)
    {
        using var connection = new SqlConnection(ConnectionString ?? throw new InvalidOperationException("WrappedSqlServerStoredProc.ConnectionString is not set."));
        connection.Open();
        using var command = SqlServerDatabaseContext.CreateSqlCommand(this.StoredProcName, [.. this.args], connection);
        action(command);
        SqlServerDatabaseContext.CopyOutputValues(command, [.. this.args]);
    }
}
