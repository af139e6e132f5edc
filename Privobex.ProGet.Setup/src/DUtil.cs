/*
 * Runs the setup's direct SQL Server work: creating the database, storing and reading rows in its
 * Configuration table, giving a Windows account a database user and role, and writing a backup
 * file. Methods that take a connection string open and dispose their own connection, while the
 * configuration methods use a connection the caller has already opened and still owns. Names and
 * text built into command strings are escaped by doubling the closing bracket or quote, while
 * configuration values are passed as parameters.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Privobex.ProGet.Setup
{
    internal static class DUtil
    {
        /// <summary>
        /// The DB_ID guard means running setup again over an existing database does nothing, and
        /// the collation is chosen only when the database is first created.
        /// </summary>
        private const string CreateDB = "IF DB_ID('ProGet') IS NULL " +
                                        "  CREATE DATABASE ProGet " +
                                        "  COLLATE SQL_Latin1_General_CP1_CI_AS";

        private const string DisableAutoClose = "ALTER DATABASE ProGet SET AUTO_CLOSE OFF";

        private const string DeleteKey = @"DELETE [Configuration] WHERE [Scope_Name] = @Scope_Name " +
                                         @" AND [Key_Name] = @Key_Name";

        private const string InsertValue = @"INSERT INTO [Configuration] ([Scope_Name], [Key_Name], [Value_Text]) VALUES " +
                                           @"(@Scope_Name, @Key_Name, @Value_Text)";

        private const string GetValue = @"SELECT [Value_Text] FROM [Configuration] WHERE [Scope_Name] = @Scope_Name " +
                                        @" AND [Key_Name] = @Key_Name";

        private const string CreateUser = @"CREATE USER [{0}] FOR LOGIN [{1}\{0}]";

        /// <summary>
        /// NOINIT appends to an existing file instead of overwriting it, and COPY_ONLY keeps this
        /// backup out of the database's regular backup sequence.
        /// </summary>
        private const string BackupDB = "BACKUP DATABASE [ProGet] TO DISK = N'{0}' " + 
                                        "WITH NOFORMAT, NOINIT, COPY_ONLY, NAME = N'{1}', SKIP";

        private const string SelectUserCount = "SELECT COUNT(*) FROM [Users]";

        private const string SetUserContext =  "DECLARE @ctx VARBINARY(MAX) SET @ctx = CAST('Admin' AS VARBINARY(MAX)) SET CONTEXT_INFO @ctx";

        /// <summary>
        /// The create script runs before the optional ALTER on the same connection, because
        /// AUTO_CLOSE can only be turned off once the database exists.
        /// </summary>
        public static void CheckCreateDB(string connString, bool disableAutoClose)
        {
            using (var conn = new SqlConnection(connString))
            {
                conn.Open();

                using (var cmd = new SqlCommand(CreateDB, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                if (disableAutoClose)
                {
                    using (var cmd = new SqlCommand(DisableAutoClose, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Replaces a key by deleting any existing row and inserting a new one inside one
        /// transaction, so a failed insert never leaves the key missing. The connection must
        /// already be open for BeginTransaction, and a null scope, key or value is stored as an
        /// empty string.
        /// </summary>
        public static void SetConfigValue(SqlConnection connection, string scope, string key, string value)
        {
            using (var trans = connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = new SqlCommand(DeleteKey, connection, trans))
                    {
                        cmd.Parameters.AddWithValue("@Scope_Name", scope ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Key_Name", key ?? string.Empty);
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = new SqlCommand(InsertValue, connection, trans))
                    {
                        cmd.Parameters.AddWithValue("@Scope_Name", scope ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Key_Name", key ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Value_Text", value ?? string.Empty);
                        cmd.ExecuteNonQuery();
                    }

                    trans.Commit();
                }
                catch
                {
                    // Rolling back before rethrowing undoes the delete, and the caller still sees
                    // the original exception.
                    trans.Rollback();
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns null both when no row matches and when Value_Text is NULL, because a DBNull is
        /// not a string and the cast yields null.
        /// </summary>
        public static string GetConfigValue(SqlConnection connection, string scope, string key)
        {
            using (var cmd = new SqlCommand(GetValue, connection))
            {
                cmd.Parameters.AddWithValue("@Scope_Name", scope ?? string.Empty);
                cmd.Parameters.AddWithValue("@Key_Name", key ?? string.Empty);
                return cmd.ExecuteScalar() as string;
            }
        }
        /// <summary>
        /// An empty or "." domain means the local machine. The LocalSystem and NetworkService
        /// service names are rewritten to their NT AUTHORITY login names, so NetworkService becomes
        /// NT AUTHORITY\NETWORK SERVICE. Failures of the create and role steps are swallowed.
        /// </summary>
        public static void AddUserRole(string connString, string userName, string domainName)
        {
            if (string.IsNullOrEmpty(domainName) || domainName == ".")
                domainName = Environment.MachineName;

            if (userName == "LocalSystem")
            {
                userName = "SYSTEM";
                domainName = "NT AUTHORITY";
            }
            else if (userName == "NetworkService")
            {
                userName = "NETWORK SERVICE";
                domainName = "NT AUTHORITY";
            }

            using (var conn = new SqlConnection(connString))
            {
                conn.Open();

                try
                {
                    // Doubling ] keeps each name inside its bracketed identifier. For user "svc"
                    // on domain "CORP" the command is CREATE USER [svc] FOR LOGIN [CORP\svc].
                    string sql = string.Format(CreateUser, userName.Replace("]", "]]"), domainName.Replace("]", "]]"));

                    if (domainName != "NT AUTHORITY")
                        sql += " WITH DEFAULT_SCHEMA=[dbo]";

                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    // no big deal if the add user fails--maybe the windows login already exists
                }

                try
                {
                    using (var cmd = new SqlCommand { CommandType = CommandType.StoredProcedure, CommandText="sp_addrolemember", Connection = conn })
                    {
                        cmd.Parameters.AddWithValue("@rolename", "ProGetUser_Role");
                        // The member is the bare user name, which matches the database user
                        // created above.
                        cmd.Parameters.AddWithValue("@membername", userName);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    // no big deal if the add user to role fails; error will bubble up later
                }
            }
        }
        public static void BackupDBToFile(string connString, string fileName, string backupName)
        {
            // Doubling single quotes keeps the path and the name inside their N'...' literals, so
            // C:\a'b.bak becomes C:\a''b.bak.
            fileName = fileName.Replace("'", "''");
            backupName = backupName.Replace("'", "''");

            using (var conn = new SqlConnection(connString))
            {
                conn.Open();

                using (var cmd = new SqlCommand(string.Format(BackupDB, fileName, backupName), conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
