// Stands in for Privobex.DbUpdater.PrivobexSqlUtil from the maker's database updater library.
using System.Data.Common;

namespace Privobex.DbUpdater;

public static class PrivobexSqlUtil
{
    /// <summary>
    /// Current SQL Server clients encrypt by default, which fails against servers without a trusted
    /// certificate; a connection string that does not name Encrypt gets Encrypt=False, and one that
    /// does is returned as it is.
    /// </summary>
    public static string EnsureRequireEncryptionDefaultsToFalse(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        if (!builder.ContainsKey("Encrypt"))
            builder["Encrypt"] = "False";

        return builder.ConnectionString;
    }
}
