#nullable enable

namespace TordeLin.Properties;

/// <summary>
/// Text shown by the hub. The {0} in a text is filled with string.Format.
/// </summary>
public static class Resources
{
    public static string Upgrade => "Upgrade";
    public static string Downgrade => "Downgrade";
    public static string TordeLin => "Northwind Hub";
    public static string Error => "Error";
    /// <summary>
    /// Ends in ": " so the underlying error text can be appended directly.
    /// </summary>
    public static string ErrorValidatingConfiguration => "An error occurred while validating the configuration: ";
    public static string ErrorAbsoluteOutputPathRequired => "The output directory must be an absolute path.";
    public static string ErrorOutputDirectoryNotEmpty => "The output directory is not empty.";
    public static string Uninstall => "Uninstall";
    /// <summary>
    /// The {0} is filled by string.Format; shown without it, the braces appear literally.
    /// </summary>
    public static string UninstallAreYouSure => "Are you sure you want to uninstall {0}?";
    public static string PrereleaseVersionSelectedTitle => "Prerelease Version";
    public static string PrereleaseVersionSelectedMessage => "{0} is a prerelease version. Are you sure you want to install it?";
    public static string IncompatibleSqlServerTitle => "Incompatible SQL Server";
    public static string IncompatibleSqlServerMessage => "This version of {0} does not support the SQL Server that holds its database. Upgrade SQL Server first.";
    public static string DownloadingSqlExpress => "Downloading SQL Server {0} Express...";
    public static string InstallingSqlExpress => "Installing SQL Server {0} Express...";
    public static string EditConfigFileTitle => "Edit {0} Configuration File";
}
