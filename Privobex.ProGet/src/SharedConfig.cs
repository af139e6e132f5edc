using Privobex.Configuration;
using Privobex.ProGet.Data.Embedded;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// ProGet's settings from the product's shared configuration file
/// (CommonApplicationData/Privobex/SharedConfig/ProGet.config), which the hub reads and edits too:
/// the database connection, the web server bindings and certificate, and a few web settings that
/// must be known before the database can be read.
/// </summary>
public static class SharedConfig
{
    private static PrivobexProductConfigurationFile config = new();
    private static bool initialized;

    private static string ConfigFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "ProGet.config");

    public static string? ConnectionString => config.ConnectionString;
    public static string? PostgresConnectionString => config.PostgresConnectionString;
    /// <summary>
    /// Read as the hub reads it: an explicit true wins; an explicit false still means PostgreSQL
    /// when no SQL Server connection string is set; unset means PostgreSQL when its connection
    /// string is set or no SQL Server one is.
    /// </summary>
    public static bool PostgresEnabled => config.PostgresEnabled switch
    {
        true => true,
        false => string.IsNullOrEmpty(config.ConnectionString),
        null => !string.IsNullOrEmpty(config.PostgresConnectionString) || string.IsNullOrEmpty(config.ConnectionString)
    };
    public static bool UseSqlServer => !PostgresEnabled;
    public static bool EmbeddedDatabaseEnabled => PostgresEnabled && EmbeddedDatabaseMan.IsConfigured;
    public static bool WebServerEnabled => config.WebServerEnabled;
    /// <summary>
    /// The URLs the web server listens on; http://*:8624/ when the file names none.
    /// </summary>
    public static IEnumerable<string> WebServerUrls => config.WebServerUrls is { Count: > 0 } urls ? urls : ["http://*:8624/"];
    public static IEnumerable<WebServerUrlInfo> WebServerUrls23 => WebServerUrls.Select(WebServerUrlInfo.Parse);
    public static PrivobexProductCertificateConfiguration? WebServerCertificate => config.WebServerCertificate;
    public static bool? IntegratedAuthenticationEnabled => config.IntegratedAuthenticationEnabled;
    public static bool? UseHttpsRedirection => config.UseHttpsRedirection;
    public static bool? EnableRequestLogging => config.EnableRequestLogging;
    public static string? RequestLoggingDirectory => config.RequestLoggingDirectory;

    /// <summary>
    /// Reads the file again; a missing file leaves every setting unset.
    /// </summary>
    public static void Initialize() => Initialize(true);
    /// <param name="reload">When false, a file already read by this process is kept.</param>
    public static void Initialize(bool reload)
    {
        if (reload || !initialized)
        {
            config = File.Exists(ConfigFilePath) ? PrivobexProductConfigurationFile.Load(ConfigFilePath) : new();
            initialized = true;
        }
    }

    /// <summary>
    /// The configured request log directory, or the default one.
    /// </summary>
    public static string GetRequestLoggingDirectory()
    {
        return RequestLoggingDirectory
            ?? (OperatingSystem.IsLinux() ? "/var/proget/logs" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProGet", "Logs"));
    }

    /// <summary>
    /// Makes this process use the PostgreSQL connection; with persist, it is also written to the
    /// configuration file.
    /// </summary>
    public static void AddPostgreSqlConnection(string connectionString, bool persist)
    {
        if (persist)
        {
            UpdateConfigFile(c => { c.PostgresConnectionString = connectionString; c.PostgresEnabled = true; });
        }
        else
        {
            config.PostgresConnectionString = connectionString;
            config.PostgresEnabled = true;
        }
    }

    /// <summary>
    /// Switches to PostgreSQL after a migration; the SQL Server connection string is kept so the
    /// migration can be reverted with EnableSqlServer.
    /// </summary>
    public static void DisableSqlServer() => UpdateConfigFile(c => c.PostgresEnabled = true);
    public static void EnableSqlServer() => UpdateConfigFile(c => c.PostgresEnabled = false);

    /// <summary>
    /// Applies the change to the file as it is on disk, writes it, and uses the result from now on.
    /// </summary>
    public static void UpdateConfigFile(Action<PrivobexProductConfigurationFile> update)
    {
        var file = File.Exists(ConfigFilePath) ? PrivobexProductConfigurationFile.Load(ConfigFilePath) : new();
        update(file);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        file.Save(ConfigFilePath);
        config = file;
        initialized = true;
    }

    /// <summary>
    /// True when this process may write the configuration file (or create it).
    /// </summary>
    public static bool CheckEditPermissions()
    {
        try
        {
            if (!File.Exists(ConfigFilePath))
                return Directory.Exists(Path.GetDirectoryName(ConfigFilePath));

            using (File.Open(ConfigFilePath, FileMode.Open, FileAccess.ReadWrite))
                return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
