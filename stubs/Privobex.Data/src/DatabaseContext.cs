// Stand-in for the maker's database layer (Privobex.Data): the base of generated data contexts,
// which call stored procedures by name with named arguments.

using System.Data;
using System.Data.Common;

namespace Privobex.Data;

/// <summary>
/// How a stored procedure's results are read.
/// </summary>
public enum DatabaseCommandReturnType
{
    /// <summary>Only output arguments are read back.</summary>
    NonQuery,
    /// <summary>The caller reads the rows of one or more result sets.</summary>
    DataReader,
    /// <summary>The procedure returns several result sets, read in order.</summary>
    MultipleResults
}

/// <summary>
/// A stored procedure call prepared for one database platform.
/// </summary>
public interface IGenericDbCommand : IDisposable
{
    /// <summary>
    /// Runs the call and stores the returned output values in the InputOutput/ReturnValue
    /// arguments.
    /// </summary>
    Task ExecuteNonQueryAsync(bool async);
    Task<DbDataReader> ExecuteReaderAsync(bool async);
    /// <summary>
    /// Stores output values in the arguments after a reader has been closed.
    /// </summary>
    void CopyOutputValues();
    /// <summary>
    /// Sets the open transaction of the context (or null) and the timeout in seconds the call runs
    /// with.
    /// </summary>
    void Prepare(DbTransaction? transaction, int timeout);
}

/// <summary>
/// Calls stored procedures. With keepConnection, one connection is opened on first use and kept
/// until the context is disposed; otherwise each call opens and closes its own. While a
/// transaction is open, every call runs on its connection, which is kept until the transaction
/// ends.
/// </summary>
public abstract class DatabaseContext : IDisposable
{
    private readonly bool keepConnection;
    private DbConnection? connection;
    private DbTransaction? transaction;

    protected DatabaseContext()
        : this(false)
    {
    }
    protected DatabaseContext(bool keepConnection)
    {
        this.keepConnection = keepConnection;
    }

    public virtual bool EnableUserContext => false;
    public virtual string? UserName => null;
    /// <summary>
    /// Time in seconds a call may run before it is cancelled.
    /// </summary>
    public int Timeout { get; set; } = 30;

    public void BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted) => this.BeginTransactionInternalAsync(isolationLevel, false, default).GetAwaiter().GetResult();
    public Task BeginTransactionAsync(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default) => this.BeginTransactionInternalAsync(isolationLevel, true, cancellationToken);
    public void CommitTransaction() => this.EndTransactionAsync(true, false, default).GetAwaiter().GetResult();
    public Task CommitTransactionAsync(CancellationToken cancellationToken = default) => this.EndTransactionAsync(true, true, cancellationToken);
    public void RollbackTransaction() => this.EndTransactionAsync(false, false, default).GetAwaiter().GetResult();

    protected abstract string GetConnectionString();
    /// <summary>
    /// Returns a new connection that is not yet open.
    /// </summary>
    protected abstract DbConnection CreateConnection();
    protected virtual Task<DbConnection> CreateConnectionAsync() => Task.FromResult(this.CreateConnection());
    protected abstract IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection);

    protected DatabaseCommandResult Execute(string storedProcName) => this.Execute(storedProcName, [], DatabaseCommandReturnType.DataReader);
    protected DatabaseCommandResult Execute(string storedProcName, GenericDbParameter[] args, DatabaseCommandReturnType returnType) => this.ExecuteInternalAsync(storedProcName, args, returnType, false).GetAwaiter().GetResult();
    protected Task<DatabaseCommandResult> ExecuteAsync(string storedProcName, GenericDbParameter[] args, DatabaseCommandReturnType returnType) => this.ExecuteInternalAsync(storedProcName, args, returnType, true);

    protected void ExecuteNonQuery(string storedProcName, GenericDbParameter[] args) => this.ExecuteNonQueryInternalAsync(storedProcName, args, false).GetAwaiter().GetResult();
    protected Task ExecuteNonQueryAsync(string storedProcName, GenericDbParameter[] args) => this.ExecuteNonQueryInternalAsync(storedProcName, args, true);

    /// <summary>
    /// Runs the procedure and returns the value of the output argument at <paramref name="DbScalarOutputArgumentIndex"/>.
    /// </summary>
    protected T ExecuteScalar<T>(string storedProcName, GenericDbParameter[] args, int DbScalarOutputArgumentIndex)
    {
        this.ExecuteNonQuery(storedProcName, args);
        return (T)StrongDataReader.ConvertValue(args[DbScalarOutputArgumentIndex].Value, typeof(T))!;
    }
    protected async Task<T> ExecuteScalarAsync<T>(string storedProcName, GenericDbParameter[] args, int DbScalarOutputArgumentIndex)
    {
        await this.ExecuteNonQueryAsync(storedProcName, args).ConfigureAwait(false);
        return (T)StrongDataReader.ConvertValue(args[DbScalarOutputArgumentIndex].Value, typeof(T))!;
    }

    /// <summary>
    /// Returns the first row, or null when there is none.
    /// </summary>
    protected T ExecuteRow<T>(string storedProcName, GenericDbParameter[] args) => this.EnumerateTable<T>(storedProcName, args).FirstOrDefault()!;
    protected async Task<T> ExecuteRowAsync<T>(string storedProcName, GenericDbParameter[] args) => (await this.ExecuteTableAsync<T>(storedProcName, args).ConfigureAwait(false)).FirstOrDefault()!;

    /// <summary>
    /// Rows are read as they are enumerated; the call ends when the enumeration does.
    /// </summary>
    protected IEnumerable<T> EnumerateTable<T>(string storedProcName, GenericDbParameter[] args) => StrongDataReader.Read<T>(this.Execute(storedProcName, args, DatabaseCommandReturnType.DataReader));
    protected async Task<IList<T>> ExecuteTableAsync<T>(string storedProcName, GenericDbParameter[] args)
    {
        using var result = await this.ExecuteAsync(storedProcName, args, DatabaseCommandReturnType.DataReader).ConfigureAwait(false);
        return await StrongDataReader.ReadRowsAsync<T>(result.Reader).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads every row of the current result set and moves to the next one.
    /// </summary>
    protected static List<T> ReadAndAdvance<T>(DatabaseCommandResult result)
    {
        var rows = StrongDataReader.ReadRows<T>(result.Reader).ToList();
        result.Reader.NextResult();
        return rows;
    }
    protected static async Task<List<T>> ReadAndAdvanceAsync<T>(DatabaseCommandResult result)
    {
        var rows = await StrongDataReader.ReadRowsAsync<T>(result.Reader).ConfigureAwait(false);
        await result.Reader.NextResultAsync().ConfigureAwait(false);
        return rows;
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // An uncommitted transaction is rolled back when its connection closes.
            this.transaction?.Dispose();
            this.transaction = null;
            this.connection?.Dispose();
            this.connection = null;
        }
    }

    /// <summary>
    /// When true, a call that fails with a transient database error outside a transaction is tried
    /// once more.
    /// </summary>
    protected virtual bool ShouldRetry => false;
    private bool CanRetry(Exception ex, int attempt) => attempt == 0 && this.ShouldRetry && this.transaction == null && ex is DbException { IsTransient: true };

    private async Task<DatabaseCommandResult> ExecuteInternalAsync(string storedProcName, GenericDbParameter[] args, DatabaseCommandReturnType returnType, bool async)
    {
        for (int attempt = 0; ; attempt++)
        {
            var conn = await this.OpenConnectionAsync(async).ConfigureAwait(false);
            IGenericDbCommand? command = null;
            try
            {
                command = this.CreateCommand(storedProcName, args, returnType, conn);
                command.Prepare(this.transaction, this.Timeout);
                var reader = await command.ExecuteReaderAsync(async).ConfigureAwait(false);
                return new DatabaseCommandResult(command, reader, conn == this.connection ? null : conn);
            }
            catch (Exception ex)
            {
                command?.Dispose();
                if (conn != this.connection)
                    conn.Dispose();
                if (!this.CanRetry(ex, attempt))
                    throw;
            }
        }
    }
    private async Task ExecuteNonQueryInternalAsync(string storedProcName, GenericDbParameter[] args, bool async)
    {
        for (int attempt = 0; ; attempt++)
        {
            var conn = await this.OpenConnectionAsync(async).ConfigureAwait(false);
            try
            {
                using var command = this.CreateCommand(storedProcName, args, DatabaseCommandReturnType.NonQuery, conn);
                command.Prepare(this.transaction, this.Timeout);
                await command.ExecuteNonQueryAsync(async).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (this.CanRetry(ex, attempt))
            {
            }
            finally
            {
                if (conn != this.connection)
                    conn.Dispose();
            }
        }
    }
    private async Task BeginTransactionInternalAsync(IsolationLevel isolationLevel, bool async, CancellationToken cancellationToken)
    {
        if (this.transaction != null)
            throw new InvalidOperationException("A transaction is already open on this context.");

        var conn = this.connection ?? await this.OpenConnectionAsync(async).ConfigureAwait(false);
        this.connection = conn;
        this.transaction = async ? await conn.BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false) : conn.BeginTransaction(isolationLevel);
    }
    private async Task EndTransactionAsync(bool commit, bool async, CancellationToken cancellationToken)
    {
        var tran = this.transaction ?? throw new InvalidOperationException("No transaction is open on this context.");
        this.transaction = null;
        try
        {
            if (commit && async)
                await tran.CommitAsync(cancellationToken).ConfigureAwait(false);
            else if (commit)
                tran.Commit();
            else
                tran.Rollback();
        }
        finally
        {
            tran.Dispose();
            if (!this.keepConnection)
            {
                this.connection?.Dispose();
                this.connection = null;
            }
        }
    }
    private async Task<DbConnection> OpenConnectionAsync(bool async)
    {
        if (this.connection != null)
            return this.connection;

        var conn = async ? await this.CreateConnectionAsync().ConfigureAwait(false) : this.CreateConnection();
        if (async)
            await conn.OpenAsync().ConfigureAwait(false);
        else
            conn.Open();

        if (this.keepConnection)
            this.connection = conn;

        return conn;
    }
}

/// <summary>
/// The open reader of a stored procedure call; disposing it ends the call.
/// </summary>
public sealed class DatabaseCommandResult : IDisposable
{
    private readonly IGenericDbCommand command;
    private readonly DbConnection? ownedConnection;

    internal DatabaseCommandResult(IGenericDbCommand command, DbDataReader reader, DbConnection? ownedConnection)
    {
        this.command = command;
        this.Reader = reader;
        this.ownedConnection = ownedConnection;
    }

    public DbDataReader Reader { get; }

    /// <summary>
    /// Reads the current result set into objects, then disposes this result.
    /// </summary>
    public IEnumerable<T> Read<T>() => StrongDataReader.Read<T>(this);
    /// <summary>
    /// Closes the reader and stores the output values in <paramref name="args"/>, the arguments the
    /// call was made with.
    /// </summary>
    public void CopyOutputValues(GenericDbParameter[] args)
    {
        this.Reader.Close();
        this.command.CopyOutputValues();
    }

    public void Dispose()
    {
        this.Reader.Dispose();
        this.command.Dispose();
        this.ownedConnection?.Dispose();
    }
}
