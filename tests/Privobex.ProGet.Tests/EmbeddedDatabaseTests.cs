using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Service;

namespace Privobex.ProGet.Tests;

/// <summary>
/// With no connection string configured, upgradedb creates the embedded database (PostgreSQL's
/// tools run through gosu from the folder the code names; .ci/run links Debian's tools there), and
/// database dump and restore work on it.
/// </summary>
[Collection("shared configuration")]
public sealed class EmbeddedDatabaseTests : IAsyncLifetime
{
    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "ProGet.config");
    private string? previousConfig;
    private bool ours;

    public Task InitializeAsync()
    {
        if (EmbeddedDatabaseMan.IsConfigured)
            throw new InvalidOperationException($"An embedded database already exists in {EmbeddedDatabaseMan.DataDirectory}; this test would not touch it.");

        this.previousConfig = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;
        File.Delete(ConfigPath);
        this.ours = true;
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Nothing to undo when an existing database made InitializeAsync refuse to start.
        if (!this.ours)
            return;

        await EmbeddedDatabaseMan.StopDatabaseAsync();
        Directory.Delete(EmbeddedDatabaseMan.DataDirectory, true);
        if (this.previousConfig is null)
            File.Delete(ConfigPath);
        else
            File.WriteAllText(ConfigPath, this.previousConfig);
    }

    [Fact]
    public async Task UpgradeDbCreatesTheEmbeddedDatabaseThenDumpAndRestoreWork()
    {
        Assert.Equal(1000, await Program.Main(["upgradedb"]));
        Assert.Contains("Port=5728", File.ReadAllText(ConfigPath));
        Assert.Equal(0, await Program.Main(["upgradedb"]));

        // Created by the dump command itself, so pg_restore (run as postgres) can read it.
        var dump = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dump");
        try
        {
            Assert.Equal(0, await Program.Main(["database", "dump", "--file", dump]));
            Assert.True(new FileInfo(dump).Length > 0);
            Assert.Equal(0, await Program.Main(["database", "restore", "--file", dump]));
        }
        finally
        {
            File.Delete(dump);
        }
    }
}
