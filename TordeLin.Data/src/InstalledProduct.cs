/*
 * Describes a product already on the machine and reads its current setup from disk, the database
 * and the Windows service manager, so the UI can offer upgrades, downgrades, repair or uninstall.
 * The constructor picks the newest stable version as the default target and calls
 * ScrapeFromInstallation. That method reads the shared config file or, failing that, the legacy
 * web and service appSettings, then queries SQL Server or PostgreSQL for configuration values. A
 * failure during the scrape is stored in ScrapeError instead of being thrown. Computed upgrade
 * flags depend on VersionToInstall and HasLegacyFeatures and are re-raised by a PropertyChanged
 * handler that watches those two properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Privobex.Configuration;
using Privobex.DbUpdater;
using TordeLin.Properties;
using Privobex.UPack;
using Privobex.WindowsServices;
using Microsoft.Data.SqlClient;
using Npgsql;

#nullable enable

namespace TordeLin.Data;

public sealed class InstalledProduct : InstallableProduct
{
    private string? connectionString;
    private string? databaseName;
    private string? serviceUserName;
    private string? targetPath;
    private SharedConfigFileViewModel? configFile;
    private bool useIntegratedWebServer;
    private string? reservationUrls;
    private string? baseUrl;
    private string? scrapeError;
    private bool incompatibleSqlServer;
    private bool hasLegacyFeatures;
    private bool usingPostgres;
    private bool blockedDueToNoDbo;

    public InstalledProduct(KnownProduct product, UniversalPackageVersion installedVersion, IEnumerable<UniversalPackageVersion> allVersions, string? targetPath, bool legacyInstaller = false)
        : base(product, GetDefaultVersionToInstall(allVersions), allVersions)
    {
        this.InstalledVersion = installedVersion;
        this.LegacyInstaller = legacyInstaller;

        if (!string.IsNullOrEmpty(targetPath))
        {
            this.targetPath = targetPath;
            // The scrape runs before the PropertyChanged handler below is attached, so values set
            // during it do not re-raise the computed upgrade flags.
            this.ScrapeFromInstallation(targetPath);
        }

        this.PropertyChanged += this.InstalledProduct_PropertyChanged;
    }

    public string? ConnectionString { get => this.connectionString; set => this.SetValue(ref this.connectionString, value); }
    public string? DatabaseName { get => this.databaseName; set => this.SetValue(ref this.databaseName, value); }
    public string? ServiceUserName { get => this.serviceUserName; set => this.SetValue(ref this.serviceUserName, value); }
    public string? TargetPath { get => this.targetPath; set => this.SetValue(ref this.targetPath, value); }
    public bool UseIntegratedWebServer { get => this.useIntegratedWebServer; set => this.SetValue(ref this.useIntegratedWebServer, value); }
    public string? ReservationUrls { get => this.reservationUrls; set => this.SetValue(ref this.reservationUrls, value); }
    public string? ScrapeError { get => this.scrapeError; set => SetValueWithDependents(ref this.scrapeError, value, nameof(this.HasScrapeError), nameof(this.NoScrapeError)); }
    public bool HasScrapeError => !string.IsNullOrEmpty(this.ScrapeError);
    public bool NoScrapeError => !this.HasScrapeError;
    public string ServiceStatus => GetServiceStatus(this.ServiceName);
    public string WebServerServiceStatus => GetServiceStatus(this.WebServerServiceName);

    /// <summary>
    /// Yields each known version other than the installed one that is either newer or an older
    /// version allowed by IsAllowedDowngrade, in the order of AllVersions.
    /// </summary>
    public IEnumerable<UniversalPackageVersion> InstallableVersions
    {
        get
        {
            foreach (var v in this.AllVersions)
            {
                if (v == this.InstalledVersion)
                    continue;

                if (v > this.InstalledVersion || this.IsAllowedDowngrade(v))
                    yield return v;
            }
        }
    }
    /// <summary>
    /// When no newer version exists, the button text falls to the downgrade label.
    /// </summary>
    public bool UpgradeAvailable => this.AllVersions?.Any(v => v > this.InstalledVersion) == true;
    public string UpgradeButtonText => this.UpgradeAvailable ? Resources.Upgrade : Resources.Downgrade;

    /// <summary>
    /// Exact Major.Minor pairs, per product code, between which a downgrade is allowed even where
    /// the general rule in IsAllowedDowngrade would refuse it.
    /// </summary>
    private static readonly AllowMajorDowngrade[] LegacyMajorDowngrades =
    [
        new AllowMajorDowngrade("PG", "6.0", "5.3"),
        new AllowMajorDowngrade("PG", "22.0", "6.0"),
        new AllowMajorDowngrade("BM", "7.0", "6.2"),
        new AllowMajorDowngrade("BM", "22.0", "7.0"),
        new AllowMajorDowngrade("OT", "22.0", "3.0")
    ];

    /// <summary>
    /// Checks the table first, comparing Major and Minor only, so an installed 6.0.x with a
    /// matching product code may go to any 5.3.y. Otherwise the source must be major 23 or higher,
    /// the target major 22 or higher, and the target in the same major or one below. For example,
    /// 24.x to 23.y or 24.x to 24.y passes, while 24.x to 22.y and 22.x to 21.y fail.
    /// </summary>
    private bool IsAllowedDowngrade(UniversalPackageVersion to)
    {
        var from = this.InstalledVersion;

        foreach (var d in LegacyMajorDowngrades)
        {
            if (d.ProductCode != this.Product.Code)
                continue;

            if (from.Major == d.From.Major && from.Minor == d.From.Minor && to.Major == d.To.Major && to.Minor == d.To.Minor)
                return true;
        }

        if (from.Major < 23 || to.Major < 22)
            return false;

        return from.Major == to.Major || from.Major == to.Major + 1;
    }

    public UniversalPackageVersion InstalledVersion { get; }
    public WrappedVersion InstalledVersionDisplay => (WrappedVersion)this.InstalledVersion;
    public bool LegacyInstaller { get; }
    public bool CanUninstall => !this.LegacyInstaller;
    public bool CanRepair => !this.LegacyInstaller;
    public SharedConfigFileViewModel? ConfigFile { get => this.configFile; set => this.SetValue(ref this.configFile, value); }
    public string? BaseUrl { get => this.baseUrl; set => this.SetValue(ref this.baseUrl, value); }
    public bool IncompatibleSqlServer { get => this.incompatibleSqlServer; set => this.SetValue(ref this.incompatibleSqlServer, value); }
    public bool HasLegacyFeatures { get => this.hasLegacyFeatures; set => this.SetValue(ref this.hasLegacyFeatures, value); }
    
    public bool BuildMasterBlockedDueToLegacyFeatures
    {
        get
        {
            if (this.Product.Name != "BuildMaster")
                return false;

            var toVersion = this.VersionToInstall;
            // Only targets whose major is at least 6 and minor at least 2 go further. For example,
            // a target of 6.2.0 over an installed 6.1.x with legacy features returns true, since
            // 6.2.0 is above 6.1.24.
            if (toVersion == null || toVersion.Major < 6 || toVersion.Minor < 2)
                return false;

            if (this.InstalledVersion.Major >= 6 && this.InstalledVersion.Minor >= 2)
                return false; // already upgraded

            return toVersion > new UniversalPackageVersion(6, 1, 24) && this.HasLegacyFeatures;
        }
    }

    public bool IsBuildMaster62Upgrade
    {
        get
        {
            if (this.Product.Name != "BuildMaster")
                return false;

            if (this.InstalledVersion.Major >= 6 && this.InstalledVersion.Minor >= 2)
                return false; // already upgraded

            var toVersion = this.VersionToInstall;
            if (toVersion == null) 
                return false;

            // This flag and the legacy-feature block never hold together; past this check it is
            // true only for a target of exactly major 6, minor 2.
            if (this.BuildMasterBlockedDueToLegacyFeatures)
                return false;

            return toVersion.Major == 6 && toVersion.Minor == 2;
        }
    }

    public bool ProGetBlockedDueToLegacyFeatures
    {
        get
        {
            if (this.Product.Name != "ProGet")
                return false;

            var toVersion = this.VersionToInstall;
            if (toVersion == null || toVersion.Major < 5 || toVersion.Minor < 3)
                return false;

            if (this.InstalledVersion.Major >= 5 && this.InstalledVersion.Minor >= 3)
                return false; // already upgraded

            return this.HasLegacyFeatures;
        }
    }
    /// <summary>
    /// Blocks targets of major 25 and later for this product when the existing configuration says
    /// IIS hosting is in use.
    /// </summary>
    public bool UpgradeBlockedDueToIIS 
    { 
        get
        {
            if (this.Product.Name != "ProGet")
                return false;

            var toVersion = this.VersionToInstall;
            if (toVersion == null || toVersion.Major < 25)
                return false;

            return this.ConfigFile?.UseIIS == true;
        }
    }
    public bool IsProGet53Upgrade
    {
        get
        {
            if (this.Product.Name != "ProGet")
                return false;

            if (this.InstalledVersion.Major >= 5 && this.InstalledVersion.Minor >= 3)
                return false; // already upgraded

            var toVersion = this.VersionToInstall;
            if (toVersion == null) 
                return false;

            return toVersion.Major == 5 && toVersion.Minor == 3;
        }
    }

    /// <summary>
    /// Set only by ScrapeFromInstallation; it decides which database driver the local reader
    /// functions use.
    /// </summary>
    public bool UsingPostgres { get => this.usingPostgres; private set => this.SetValue(ref this.usingPostgres, value); }
    public bool BlockedDueToNoDbo { get => this.blockedDueToNoDbo; private set => this.SetValue(ref this.blockedDueToNoDbo, value); }

    /// <summary>
    /// Control runs in a fixed order: the config source first sets UsingPostgres and
    /// dbConnectionString, which the local readers capture, so they must not be called before that
    /// point. A SQL Server login failure sets a tailored ScrapeError and returns early, skipping
    /// the service, base URL and legacy-feature reads. Any other exception lands in the outer
    /// catch.
    /// </summary>
    public void ScrapeFromInstallation(string targetPath)
    {
        try
        {
            string? dbConnectionString = null;
            string? readDbConfigValue(string key)
            {
                // On PostgreSQL every failure becomes null, and the key match ignores case through
                // LOWER on both sides.
                if (this.UsingPostgres)
                {
                    try
                    {
                        using var conn = new NpgsqlConnection(dbConnectionString);
                        conn.Open();
                        using var cmd = new NpgsqlCommand("SELECT \"Value_Text\" FROM \"Configuration\" WHERE LOWER(\"Key_Name\") = LOWER($1)", conn);
                        cmd.Parameters.AddWithValue(key);
                        return cmd.ExecuteScalar()?.ToString();
                    }
                    catch
                    {
                        return null;
                    }
                }

                // On SQL Server, connection or query errors are not caught here and propagate to
                // the outer catch of ScrapeFromInstallation.
                var csb = new SqlConnectionStringBuilder(dbConnectionString) { Pooling = false };

                using var dbConn = new SqlConnection(PrivobexSqlUtil.EnsureRequireEncryptionDefaultsToFalse(csb.ToString()));
                dbConn.Open();
                using var cmd2 = new SqlCommand("SELECT [Value_Text] FROM [Configuration] WHERE [Key_Name] = @key", dbConn);
                cmd2.Parameters.AddWithValue("@key", key);
                return cmd2.ExecuteScalar()?.ToString();
            }

            // Reports whether a NuGetPackages table exists and holds rows. The existence test runs
            // first, so the inner query is only compiled when the table is there; on PostgreSQL
            // the result is false.
            bool readLegacyNuGetPackagesExists()
            {
                if (this.UsingPostgres)
                    return false;

                var csb = new SqlConnectionStringBuilder(dbConnectionString) { Pooling = false };
                using var dbConn = new SqlConnection(PrivobexSqlUtil.EnsureRequireEncryptionDefaultsToFalse(csb.ToString()));
                dbConn.Open();
                using var cmd = new SqlCommand(
                    "IF OBJECT_ID('NuGetPackages') IS NOT NULL EXEC sp_executesql N'\nSELECT CASE WHEN EXISTS(SELECT * FROM [NuGetPackages]) THEN ''True'' ELSE ''False'' END\n' ELSE SELECT 'False'",
                    dbConn
                );
                return bool.Parse(cmd.ExecuteScalar().ToString());
            }

            string sharedConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", this.Name + ".config");
            if (File.Exists(sharedConfig))
            {
                var config = PrivobexProductConfigurationFile.Load(sharedConfig);
                // A PostgresEnabled of true selects PostgreSQL. When it is false, PostgreSQL is
                // still chosen if no SQL Server connection string exists. When it is unset,
                // PostgreSQL is chosen if a PostgreSQL string exists or the SQL Server one is
                // missing.
                this.UsingPostgres = config.PostgresEnabled switch
                {
                    true => true,
                    false => string.IsNullOrEmpty(config.ConnectionString),
                    null => !string.IsNullOrEmpty(config.PostgresConnectionString) || string.IsNullOrEmpty(config.ConnectionString)
                };
                dbConnectionString = config != null
                    ? (this.UsingPostgres ? config.PostgresConnectionString : config.ConnectionString)
                    : string.Empty;

                this.ConfigFile = new SharedConfigFileViewModel(this, config);
                this.UseIntegratedWebServer = config.WebServerEnabled;
            }
            else
            {
                // Without a shared config file, settings come from the legacy web and service
                // config files, with values read from the database passed ahead of the file
                // values.
                var appSettings = this.GetAppSettings(targetPath);

                appSettings.TryGetValue("Persistence.EncryptionKey", out var encryptionKey);

                if (appSettings.TryGetValue("PrivobexLib.DbConnectionString", out dbConnectionString) || appSettings.TryGetValue("Core.DbConnectionString", out dbConnectionString))
                {
                    appSettings.TryGetValue("IntegratedWebServer.Enabled", out var webServerEnabled);
                    appSettings.TryGetValue("IntegratedWebServer.Prefixes", out var webRoots);

                    // bool.Parse throws on text other than true or false, which the outer catch
                    // turns into ScrapeError.
                    this.UseIntegratedWebServer = bool.Parse(AH.CoalesceString(readDbConfigValue("Web.UseIntegratedWebServer"), webServerEnabled, "false"));
                    this.ReservationUrls = AH.CoalesceString(readDbConfigValue("Web.ReservationUrls"), webRoots);
                }

                // The legacy values are wrapped in the same config view model type used for a
                // shared config file.
                this.ConfigFile = new SharedConfigFileViewModel(this, new PrivobexProductConfigurationFile
                {
                    ConnectionString = dbConnectionString,
                    WebServerEnabled = this.UseIntegratedWebServer,
                    EncryptionKey = string.IsNullOrEmpty(encryptionKey) ? null : AH.CreateSecureString(encryptionKey),
                    WebServerUrls = this.ReservationUrls?.Split(';')
                });
            }

            if (!this.UsingPostgres)
            {
                try
                {
                    using var dbConnection = new SqlConnection(PrivobexSqlUtil.EnsureRequireEncryptionDefaultsToFalse(dbConnectionString!));
                    dbConnection.Open();

                    using var cmd = new SqlCommand("SELECT SERVERPROPERTY('productversion')", dbConnection);
                    // A major version below 10 marks the server as incompatible; an unparseable
                    // version leaves the flag unchanged.
                    if (Version.TryParse(cmd.ExecuteScalar()?.ToString(), out var version) && version.Major < 10)
                        this.IncompatibleSqlServer = true;

                    var dbCsb = new SqlConnectionStringBuilder(dbConnectionString);
                    // DatabaseName and ConnectionString are set only after the connection opened
                    // and the version query ran.
                    this.DatabaseName = dbCsb.InitialCatalog;
                    this.ConnectionString = dbConnectionString;
                }
                catch (SqlException ex) when (ex.Number == 18456)
                {
                    // Error 18456 is SQL Server's login-failed error; the advice text depends on
                    // whether Windows integrated security or a SQL login was used.
                    var dbCsb = new SqlConnectionStringBuilder(dbConnectionString);
                    this.ScrapeError =
                        $"The Privobex Hub is unable to connect to the \"{dbCsb.InitialCatalog}\" database: {ex.Message}\n\n" +
                        (dbCsb.IntegratedSecurity
                        ? "The above username is the account you're currently logged-in to Windows with.\nPlease ask your database administrator to grant db_owner access to the above username.\nOr, try logging-in to Windows with a different account."
                        : "Please check the login specified in the connection string; the username or password may no longer be valid.\n Or, SQL Server may be configured to not allow username/password logins."
                        ) +
                        "\n\nTo learn more, see:\nhttps://learn.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-18456-database-engine-error";
                    return;
                }
            }

            // A missing service leaves ServiceUserName unchanged.
            using (var service = WindowsService.GetService(this.ServiceName))
            if (service != null)
            {
                this.ServiceUserName = service.UserAccountName;
            }

            // Three keys are read in turn for the base URL; on SQL Server each read opens its own
            // connection.
            this.BaseUrl = AH.CoalesceString(readDbConfigValue("Web.BaseUrl"), readDbConfigValue("System.BaseUrl"), readDbConfigValue("OtterBaseUrl"));

            if (this.Product.Name == "BuildMaster")
            {
                // Legacy features are assumed unless the stored value parses as a bool and is
                // true, so a missing or unreadable value counts as having them.
                this.HasLegacyFeatures = !bool.TryParse(readDbConfigValue("Legacy.NoLegacyFeaturesDetected"), out var noLegacyFeaturesDetected) || !noLegacyFeaturesDetected;
            }
            else if (this.Product.Name == "ProGet")
            {
                this.HasLegacyFeatures = readLegacyNuGetPackagesExists();
                // On SQL Server the upgrade is blocked unless the stored diagnostic value equals
                // "true" in any case, so a missing value blocks it.
                this.BlockedDueToNoDbo = !this.UsingPostgres && !string.Equals(readDbConfigValue("Diagnostics.SqlServerDbo"), "true", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                this.HasLegacyFeatures = false;
            }
        }
        catch (Exception ex)
        {
            this.ScrapeError = ex.ToString();
        }
    }

    /// <summary>
    /// Reads appSettings pairs from the web app folder (Web, else WebApp) and its file
    /// (Web_appSettings.config, else Web.config). It then overlays the service's settings, so a
    /// service value replaces a web value with the same key. A missing web file, one without an
    /// appSettings element, or duplicate keys in it throw, which ScrapeFromInstallation records as
    /// ScrapeError; a missing service file is skipped.
    /// </summary>
    private Dictionary<string, string> GetAppSettings(string targetPath)
    {
        var webAppPath = Path.Combine(targetPath, "Web");
        if (!Directory.Exists(webAppPath))
            webAppPath = Path.Combine(targetPath, "WebApp");

        var appSettingsPath = Path.Combine(webAppPath, "Web_appSettings.config");
        if (!File.Exists(appSettingsPath))
            appSettingsPath = Path.Combine(webAppPath, "Web.config");

        var appSettings = XDocument.Load(appSettingsPath)
            .Descendants("appSettings").First()
            .Elements("add")
            .ToDictionary(e => (string)e.Attribute("key")!, e => (string?)e.Attribute("value")!);

        var serviceSettingsPath = Path.Combine(targetPath, "Service", "App_appSettings.config");
        if (!File.Exists(serviceSettingsPath))
            serviceSettingsPath = Path.Combine(targetPath, "Service", $"{this.Product.Name}.Service.exe.config");

        if (File.Exists(serviceSettingsPath))
        {
            foreach (var e in XDocument.Load(serviceSettingsPath)
                .Descendants("appSettings").First()
                .Elements("add"))
            {
                appSettings[(string)e.Attribute("key")!] = (string?)e.Attribute("value")!;
            }
        }

        return appSettings;
    }
    /// <summary>
    /// Any failure, including an unknown service name, yields "Unknown" instead of an exception.
    /// </summary>
    private static string GetServiceStatus(string serviceName)
    {
        try
        {
            using var c = new ServiceController(serviceName);
            return c.Status.ToString();
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Picks the highest version with no prerelease tag as the initial target.
    /// </summary>
    private static UniversalPackageVersion GetDefaultVersionToInstall(IEnumerable<UniversalPackageVersion> allVersions)
    {
        return allVersions.Where(v => v.Prerelease == null).Max()!;
    }

    /// <summary>
    /// Re-raises the computed upgrade and block flags whenever one of their inputs changes, so
    /// bound views refresh them.
    /// </summary>
    private void InstalledProduct_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(this.VersionToInstall) || e.PropertyName == nameof(this.HasLegacyFeatures))
        {
            this.OnPropertyChanged(nameof(this.BuildMasterBlockedDueToLegacyFeatures));
            this.OnPropertyChanged(nameof(this.IsBuildMaster62Upgrade));
            this.OnPropertyChanged(nameof(this.IsProGet53Upgrade));
            this.OnPropertyChanged(nameof(this.ProGetBlockedDueToLegacyFeatures));
            this.OnPropertyChanged(nameof(this.UpgradeBlockedDueToIIS));
        }
    }

    /// <summary>
    /// Version.Parse turns strings such as "6.0" into Major and Minor, the only two parts
    /// IsAllowedDowngrade compares.
    /// </summary>
    private sealed class AllowMajorDowngrade
    {
        public AllowMajorDowngrade(string productCode, string from, string to)
        {
            this.ProductCode = productCode;
            this.From = Version.Parse(from);
            this.To = Version.Parse(to);
        }
        public string ProductCode { get; }
        public Version From { get; }
        public Version To { get; }
    }
}
