#nullable enable

namespace Privobex.ProGet.Data;

/// <summary>
/// Base of ProGet's database contexts: connects with the connection string of the shared
/// configuration, on PostgreSQL or SQL Server as VirtualDatabaseContext chooses.
/// </summary>
public abstract class ProGetDatabaseContext : VirtualDatabaseContext
{
    private readonly bool shouldRetry;

    /// <summary>
    /// shouldRetry false turns off the retrying of failed calls, e.g. for calls that only read
    /// schema information.
    /// </summary>
    protected ProGetDatabaseContext(bool keepConnection = false, bool shouldRetry = true)
        : base(keepConnection)
    {
        this.shouldRetry = shouldRetry;
    }

    /// <summary>
    /// Same rule as VirtualDatabaseContext: SQL Server only when PostgreSQL is off and a SQL Server
    /// connection string is set.
    /// </summary>
    protected override string GetConnectionString()
    {
        if (!SharedConfig.PostgresEnabled && !string.IsNullOrEmpty(SharedConfig.ConnectionString))
            return SharedConfig.ConnectionString;

        return SharedConfig.PostgresConnectionString ?? throw new InvalidOperationException("No database connection string is configured.");
    }

    /// <summary>
    /// Whether the base context tries a call again after a transient failure.
    /// </summary>
    protected override bool ShouldRetry => this.shouldRetry;
}
