using Npgsql;
using Privobex.ProGet.Service;
using Privobex.ProGet.Web.Security;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Runs the program's database commands against a fresh PostgreSQL database named in the shared
/// configuration file, as an installation would. PROGET_TEST_POSTGRES is a connection string for a
/// role that may create databases (.ci/run sets it).
/// </summary>
[Collection("shared configuration")]
public sealed class DatabaseTests : IAsyncLifetime
{
    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "ProGet.config");
    private readonly string adminConnectionString = Environment.GetEnvironmentVariable("PROGET_TEST_POSTGRES") ?? throw new InvalidOperationException("PROGET_TEST_POSTGRES is not set.");
    private readonly string database = "proget_test_" + Guid.NewGuid().ToString("N")[..12];
    private string? previousConfig;

    public async Task InitializeAsync()
    {
        await this.AdminAsync($"CREATE DATABASE \"{this.database}\"");
        var cs = new NpgsqlConnectionStringBuilder(this.adminConnectionString) { Database = this.database }.ToString();
        this.previousConfig = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, $"<PrivobexAppConfig><PostgresConnectionString>{System.Security.SecurityElement.Escape(cs)}</PostgresConnectionString></PrivobexAppConfig>");
    }

    public async Task DisposeAsync()
    {
        if (this.previousConfig is null)
            File.Delete(ConfigPath);
        else
            File.WriteAllText(ConfigPath, this.previousConfig);

        NpgsqlConnection.ClearAllPools();
        await this.AdminAsync($"DROP DATABASE IF EXISTS \"{this.database}\" WITH (FORCE)");
    }

    [Fact]
    public async Task UpgradeDbCreatesTheSchemaThenFindsItCurrent()
    {
        var (first, firstOutput) = await RunAsync("upgradedb");
        Assert.Equal(0, first);
        Assert.Contains("Updating database schema", firstOutput);
        Assert.Equal(typeof(Program).Assembly.GetName().Version, Program.GetCurrentVersion());

        var (second, secondOutput) = await RunAsync("upgradedb");
        Assert.Equal(0, second);
        Assert.DoesNotContain("Updating database schema", secondOutput);
    }

    [Fact]
    public async Task ResetAdminPasswordLetsAdminSignIn()
    {
        Assert.Equal(0, (await RunAsync("upgradedb")).ExitCode);
        Assert.Equal(0, (await RunAsync("resetadminpassword")).ExitCode);

        WebSecurity.ClearCache();
        Assert.NotNull(WebSecurity.GetUser("Admin", "Admin"));
        Assert.Null(WebSecurity.GetUser("Admin", "wrong"));
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var original = Console.Out;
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
