using Npgsql;
using Privobex.ProGet.Service;

namespace Privobex.ProGet.Tests;

/// <summary>
/// A fresh PostgreSQL database named in the shared configuration file, as an installation would
/// have it. PROGET_TEST_POSTGRES is a connection string for a role that may create databases
/// (.ci/run sets it).
/// </summary>
public abstract class ServerDatabaseTestBase : IAsyncLifetime
{
    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "ProGet.config");
    private readonly string adminConnectionString = Environment.GetEnvironmentVariable("PROGET_TEST_POSTGRES") ?? throw new InvalidOperationException("PROGET_TEST_POSTGRES is not set.");
    /// <summary>
    /// Twelve hex characters of a new GUID keep each run's database apart and well inside
    /// PostgreSQL's 63-byte name limit, e.g. proget_test_3f2a9c01b7de.
    /// </summary>
    private readonly string database = "proget_test_" + Guid.NewGuid().ToString("N")[..12];
    private string? previousConfig;

    /// <summary>
    /// More elements of the configuration file.
    /// </summary>
    protected virtual string ExtraConfig => string.Empty;

    public async Task InitializeAsync()
    {
        await this.AdminAsync($"CREATE DATABASE \"{this.database}\"");
        var cs = new NpgsqlConnectionStringBuilder(this.adminConnectionString) { Database = this.database }.ToString();
        // The file may belong to an installation on this machine, so its text is kept for
        // DisposeAsync to put back. Null means there was no file, so it is deleted again.
        this.previousConfig = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, $"<PrivobexAppConfig><PostgresConnectionString>{System.Security.SecurityElement.Escape(cs)}</PostgresConnectionString>{this.ExtraConfig}</PrivobexAppConfig>");
    }

    public async Task DisposeAsync()
    {
        if (this.previousConfig is null)
            File.Delete(ConfigPath);
        else
            File.WriteAllText(ConfigPath, this.previousConfig);

        // Pooled connections to the test database would hold it open. The pools are cleared first,
        // and FORCE ends any other sessions.
        NpgsqlConnection.ClearAllPools();
        await this.AdminAsync($"DROP DATABASE IF EXISTS \"{this.database}\" WITH (FORCE)");
    }

    protected static async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var original = Console.Out;
        // Program.Main writes to Console.Out. The finally puts the console back even when Main
        // throws.
        Console.SetOut(output);
        try
        {
            return (await Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    private async Task AdminAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(this.adminConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }
}
