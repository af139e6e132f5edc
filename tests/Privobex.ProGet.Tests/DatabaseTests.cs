using Privobex.ProGet.Data;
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
        // On an empty database the first run applies the schema and records the assembly's own
        // version as the current one.
        var (first, firstOutput) = await RunAsync("upgradedb");
        Assert.Equal(0, first);
        Assert.Contains("Updating database schema", firstOutput);
        Assert.Equal(typeof(Program).Assembly.GetName().Version, Program.GetCurrentVersion());

        // The recorded version now matches, so a second run changes nothing and prints no update
        // line.
        var (second, secondOutput) = await RunAsync("upgradedb");
        Assert.Equal(0, second);
        Assert.DoesNotContain("Updating database schema", secondOutput);
    }

    [Fact]
    public async Task ResetAdminPasswordLetsAdminSignIn()
    {
        Assert.Equal(0, (await RunAsync("upgradedb")).ExitCode);
        Assert.Equal(0, (await RunAsync("resetadminpassword")).ExitCode);

        // Drops cached users so the lookup below reads the password the command just reset.
        WebSecurity.ClearCache();
        Assert.NotNull(WebSecurity.GetUser("Admin", "Admin"));
        Assert.Null(WebSecurity.GetUser("Admin", "wrong"));
    }

    [Fact]
    public async Task ExportThenImportRestoresDataAndQueryPrintsCsv()
    {
        Assert.Equal(0, (await RunAsync("upgradedb")).ExitCode);
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var file = Path.Combine(dir.FullName, "export.bin");
            Assert.Equal(0, (await RunAsync("database", "export", "--file", file)).ExitCode);
            var version = DB.Configuration_GetValue("Diagnostics.DbVersion").Value_Text;
            // The value is overwritten after the export, so finding it restored proves the import
            // wrote it back.
            DB.Configuration_SetValue("Diagnostics.DbVersion", "changed");

            // The import command calls BeginImport with runDirect: true, so it has finished on return.
            Assert.Equal(0, (await RunAsync("database", "import", "--file", file)).ExitCode);
            Assert.Equal(version, DB.Configuration_GetValue("Diagnostics.DbVersion").Value_Text);

            var sql = Path.Combine(dir.FullName, "query.sql");
            File.WriteAllText(sql, "SELECT \"Key_Name\" FROM \"Configuration\" WHERE \"Key_Name\" = 'Diagnostics.DbVersion'");
            var (code, output) = await RunAsync("database", "query", "--file", sql);
            Assert.Equal(0, code);
            // The output starts with the column header, then the one matching key, then an empty
            // line.
            Assert.Equal(["Key_Name", "Diagnostics.DbVersion", ""], output.Split(Environment.NewLine)[..3]);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
