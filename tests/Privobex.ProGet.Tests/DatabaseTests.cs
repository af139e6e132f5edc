using Privobex.ProGet.Service;
using Privobex.ProGet.Web.Security;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Runs the program's database commands against a fresh database.
/// </summary>
[Collection("shared configuration")]
public sealed class DatabaseTests : ServerDatabaseTestBase
{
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
}
