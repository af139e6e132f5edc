/*
 * Routes database work to either SQL Server or Postgres behind one base class. At construction
 * each instance picks a backend and builds an inner context for it, then forwards connection and
 * command creation to that context. The inner contexts call back into the outer instance for the
 * connection string, the user name and the user-context flag, so a subclass configures both
 * backends in one place. Disposing the outer context disposes the inner one first.
 */
using System.Data.Common;
using Privobex.Data;

#nullable enable

namespace Privobex.ProGet.Data;

public abstract class VirtualDatabaseContext : DatabaseContext
{
    private readonly IVirtualContext innerContext;

    protected VirtualDatabaseContext()
        : base()
    {
        // On this path the inner context is created with keepConnection false.
        this.innerContext = this.CreateInnerContext(false);
    }
    protected VirtualDatabaseContext(bool keepConnection)
        : base(keepConnection)
    {
        this.innerContext = this.CreateInnerContext(keepConnection);
    }

    /// <summary>
    /// The inner context is disposed before the base, and whether or not disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        this.innerContext.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// These overrides replace the base connection and command logic, so all database work goes
    /// through the chosen backend.
    /// </summary>
    protected override IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection) => this.innerContext.CreateCommand(storedProcName, parameters, returnType, connection);
    protected override DbConnection CreateConnection() => this.innerContext.CreateConnection();
    protected override Task<DbConnection> CreateConnectionAsync() => this.innerContext.CreateConnectionAsync();

    private IVirtualContext CreateInnerContext(bool keepConnection)
    {
        // SQL Server is chosen only when Postgres is off and a connection string is set.
        // PostgresEnabled false with an empty connection string still gives Postgres.
        if (!SharedConfig.PostgresEnabled && !string.IsNullOrEmpty(SharedConfig.ConnectionString))
        {
            return new SqlContext(keepConnection, this);
        }
        else
        {
            return new PostgresContext(keepConnection, this);
        }
    }

    /// <summary>
    /// Lets the outer context reach protected members of the backend base classes through public
    /// methods.
    /// </summary>
    private interface IVirtualContext : IDisposable
    {
        DbConnection CreateConnection();
        Task<DbConnection> CreateConnectionAsync();
        IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection);
    }

    private sealed class SqlContext : SqlServerDatabaseContext, IVirtualContext
    {
        private readonly VirtualDatabaseContext outerContext;

        public SqlContext(bool keepConnection, VirtualDatabaseContext outerContext) : base(keepConnection)
        {
            this.outerContext = outerContext;
        }

        /// <summary>
        /// Forwards to the outer context so user identity settings made on the subclass apply to
        /// commands this backend runs.
        /// </summary>
        public override bool EnableUserContext => this.outerContext.EnableUserContext;
        public override string? UserName => this.outerContext.UserName;

        /// <summary>
        /// Each method exposes the protected base implementation. Calling through base keeps the
        /// call from resolving to this same method.
        /// </summary>
        public DbConnection CreateConnection() => base.CreateConnection();
        public Task<DbConnection> CreateConnectionAsync() => base.CreateConnectionAsync();
        public IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection) => base.CreateCommand(storedProcName, parameters, returnType, connection);

        /// <summary>
        /// Asks the outer context, so a subclass's GetConnectionString supplies the string for this
        /// backend.
        /// </summary>
        protected override string GetConnectionString() => this.outerContext.GetConnectionString();
    }

    private sealed class PostgresContext : PostgresDatabaseContext, IVirtualContext
    {
        private readonly VirtualDatabaseContext outerContext;

        public PostgresContext(bool keepConnection, VirtualDatabaseContext outerContext) : base(keepConnection)
        {
            this.outerContext = outerContext;
        }

        /// <summary>
        /// Same forwarding as in SqlContext, so either backend sees identical user settings.
        /// </summary>
        public override bool EnableUserContext => this.outerContext.EnableUserContext;
        public override string? UserName => this.outerContext.UserName;

        public DbConnection CreateConnection() => base.CreateConnection();
        public Task<DbConnection> CreateConnectionAsync() => base.CreateConnectionAsync();
        public IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection) => base.CreateCommand(storedProcName, parameters, returnType, connection);

        protected override string GetConnectionString() => this.outerContext.GetConnectionString();
    }
}
