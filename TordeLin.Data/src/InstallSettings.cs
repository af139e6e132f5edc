/*
 * Holds the installer's choices as one shared settings object that raises change notifications:
 * product, database, target directory, service account and flags. Property setters also notify
 * dependent computed properties, so a bound view refreshes values such as InstallToSqlInstance
 * when ConnectionString or InstallSqlExpress changes. Field checks go through IDataErrorInfo,
 * where an empty string means no error. ValidateDatabaseConnectionAsync adds a live check against
 * SQL Server of whether the chosen database can be used or created. All access goes through the
 * static Instance because the constructor is private.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.DbUpdater;
using TordeLin;
using TordeLin.Data;
using Microsoft.Data.SqlClient;

#nullable enable

namespace TordeLin.Data;

public sealed partial class InstallSettings : ViewModel, IDataErrorInfo
{
    private string? connectionString;
    private string? databaseName;
    private string? targetDirectory;
    private string? userAccount = "NetworkService";
    private bool useIIS;
    private bool installSqlExpress = true;
    private bool ceipEnabled;
    private bool embeddedPostgres = true;
    private bool usePostgres = true;
    private InstallableProduct? productToInstall;
    private InstalledProduct? productToUpgrade;

    private InstallSettings()
    {
    }

    public string? ConnectionString
    {
        // While InstallSqlExpress is true the getter ignores the stored value and returns a fixed
        // local named-instance string; a value set in that mode is kept and comes back once the
        // flag is cleared.
        get => this.installSqlExpress ? @"Data Source=localhost\Privobex; Integrated Security=True;" : this.connectionString;
        set => this.SetValueWithDependent(ref this.connectionString, value, nameof(this.InstallToSqlInstance));
    }
    /// <summary>
    /// Parses the effective connection string and replaces any password with a placeholder. With no
    /// password the string is returned as stored, and any parse failure yields "&lt;ERROR&gt;"
    /// instead of throwing.
    /// </summary>
    public string SanitizedConnectionString => ((Func<string>)(() =>
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(this.ConnectionString);

            if (!string.IsNullOrEmpty(builder.Password))
            {
                builder.Password = "<redacted>";
                return builder.ToString();
            }

            return this.ConnectionString;
        }
        catch
        {
            return "<ERROR>";
        }
    }))();

    public string? DatabaseName { get => this.databaseName; set => this.SetValue(ref this.databaseName, value); }
    public bool UseIIS { get => this.useIIS; set => this.SetValue(ref this.useIIS, value); }
    
    public bool InstallSqlExpress
    {
        get => this.installSqlExpress;
        set => this.SetValueWithDependents(ref this.installSqlExpress, value, nameof(this.InstallToSqlInstance), nameof(this.DoNotInstallSqlExpress));
    }
    public bool EmbeddedPostgres { get => this.embeddedPostgres; set => this.SetValue(ref this.embeddedPostgres, value); }
    /// <summary>
    /// Reads ProductToInstall and returns false when no product is set.
    /// </summary>
    public bool UsePostgres { get => this.usePostgres && this.ProductToInstall?.SupportsPostgres == true; set => this.SetValue(ref this.usePostgres, value); }
    public bool CeipEnabled { get => this.ceipEnabled; set => this.SetValue(ref this.ceipEnabled, value); }
    public InstallableProduct? ProductToInstall
    {
        get => this.productToInstall;
        set
        {
            // Taken before the value changes: the database name follows the product only while it
            // still equals the old product's name, so a name typed by the user is kept. Both start
            // null, so the first product set also sets the database name.
            var hasDatabaseNameGeneratedFromProductName = this.ProductToInstall?.Name == this.DatabaseName;

            if (this.SetValue(ref this.productToInstall, value))
            {
                string? productName = value?.Product?.ToString();

                if (hasDatabaseNameGeneratedFromProductName)
                    this.DatabaseName = productName ?? string.Empty;

                // The target directory is reset on every product change, to a folder under Program
                // Files named after the product, or to empty when there is no product name.
                if (!string.IsNullOrEmpty(productName))
                    this.TargetDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), productName);
                else
                    this.TargetDirectory = string.Empty;

                // UsePostgres reads the product's SupportsPostgres, so its change is raised by
                // hand here.
                this.OnPropertyChanged(nameof(this.UsePostgres));
            }
        }
    }
    public InstalledProduct? ProductToUpgrade { get => this.productToUpgrade; set => this.SetValue(ref this.productToUpgrade, value); }
    public InstallableProduct? ProductToUpgradeOrInstall => this.ProductToUpgrade ?? this.ProductToInstall;

    /// <summary>
    /// Returns the Data Source of the effective connection string, or null when that string cannot
    /// be parsed.
    /// </summary>
    public string? InstallToSqlInstance
    {
        get
        {
            try
            {
                return new SqlConnectionStringBuilder(this.ConnectionString).DataSource;
            }
            catch
            {
                return null;
            }
        }
    }
    public bool DoNotInstallSqlExpress => !this.installSqlExpress;
    public string? TargetDirectory { get => this.targetDirectory; set => this.SetValue(ref this.targetDirectory, value); }
    public string? UserAccount { get => this.userAccount; set => this.SetValue(ref this.userAccount, value); }
    
    /// <summary>
    /// With pooling off, the connection opened for validation is closed for real when disposed
    /// rather than kept in the pool.
    /// </summary>
    private string ConnectionStringNoPooling => new SqlConnectionStringBuilder(this.ConnectionString) { Pooling = false }.ToString();

    /// <summary>
    /// Properties not listed here are never reported as invalid.
    /// </summary>
    string IDataErrorInfo.this[string columnName] => columnName switch
    {
        nameof(ConnectionString) => this.ConnectionStringErrorMessage(),
        nameof(DatabaseName) => !SqlConformingNameRegex().IsMatch(this.DatabaseName!) ? "Invalid characters in database name." : string.Empty,
        nameof(UserAccount) => this.UserAccountErrorMessage(),
        _ => string.Empty
    };
    string IDataErrorInfo.Error => string.Empty;

    /// <summary>
    /// Returns an empty string when the settings can be used, otherwise a message for the user; a
    /// local install skips the check. After connecting, an existing database requires db_owner
    /// membership, while a missing one requires the dbcreator server role.
    /// </summary>
    public async Task<string?> ValidateDatabaseConnectionAsync()
    {
        if (this.InstallSqlExpress)
            return string.Empty;

        using var conn = new SqlConnection(PrivobexSqlUtil.EnsureRequireEncryptionDefaultsToFalse(this.ConnectionStringNoPooling));

        async Task<object?> ExecuteScalarAsync(string query, string? dbName = null)
        {
            using var cmd = new SqlCommand(query, conn);
            if (dbName != null)
                cmd.Parameters.AddWithValue("@dbName", dbName);
            return await cmd.ExecuteScalarAsync();
        }

        try
        {
            await conn.OpenAsync();
        }
        catch (Exception ex)
        {
            return "Could not connect to database: " + ex.Message;
        }

        // DB_ID returns NULL for an unknown name, which arrives as DBNull and sends control to the
        // create-permission branch.
        if (!Convert.IsDBNull(await ExecuteScalarAsync("SELECT DB_ID(@dbName)", this.DatabaseName ?? string.Empty)))
        {
            // A NULL result fails the as-cast and counts the same as false.
            if (await ExecuteScalarAsync("SELECT CAST(IS_MEMBER('db_owner') AS BIT)") as bool? != true)
                return "Installation requires dbo privileges.";
        }
        else
        {
            // A product can still be installed even if the database does not already exist--see if we have permissions to create it.
            if (await ExecuteScalarAsync("SELECT CAST(IS_SRVROLEMEMBER('dbcreator') AS BIT)") as bool? != true)
                return "Database " + this.DatabaseName + " does not exist and the current user does not have the privileges required to create it.";
        }

        return string.Empty;
    }

    private string? ConnectionStringErrorMessage()
    {
        try
        {
            _ = new SqlConnectionStringBuilder(this.ConnectionString);
        }
        catch (Exception x)
        {
            return x.Message;
        }

        return string.Empty;
    }
    private string? UserAccountErrorMessage()
    {
        var account = this.userAccount;

        if (string.IsNullOrEmpty(account))
            return "User account is required.";

        // These two built-in accounts are accepted by name without resolving them.
        if (account.Equals("NetworkService", StringComparison.OrdinalIgnoreCase) ||
            account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        try
        {
            // Translation fails for a name that does not resolve to an account, and that
            // exception's message becomes the error text.
            var sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
        }
        catch (Exception x)
        {
            return x.Message;
        }

        return string.Empty;
    }

    /// <summary>
    /// Letters, digits and underscores only; an empty name does not match because of the +
    /// quantifier.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9_]+$", RegexOptions.Compiled)]
    private static partial Regex SqlConformingNameRegex();

    public static InstallSettings Instance { get; } = new InstallSettings();
}
