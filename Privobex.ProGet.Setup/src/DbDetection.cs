/*
 * Probes the local machine for SQL Server in the background and reports what it found. Initialize
 * queues two thread-pool tasks that fill static fields: one tests whether either of two named
 * local instances accepts a connection, and the other lists local instances with their version
 * strings. The properties read those fields without locking. IsSqlExpressInstanceInstalled waits
 * briefly for its result, while SqlInstances returns null until the listing finishes. Initialize
 * must run before either property is read, or the wait times out and the list stays null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Privobex.ProGet.Setup
{
    internal static class DbDetection
    {
        /// <summary>
        /// The installer form uses this identifier to look up a version that is already installed.
        /// </summary>
        public static readonly Guid UpgradeCode = new Guid("C6C7B655-E6B1-4AB8-ABBD-5D87EAA9976A");

        private static SqlInstance[] sqlInstances;
        private static bool? hasExpressInstance;

        public static bool IsSqlExpressInstanceInstalled
        {
            get
            {
                int i = 0;
                // Polls every 100 ms. After 21 sleeps, about 2.1 seconds, a result that is still
                // missing counts as not installed.
                while (hasExpressInstance == null) { Thread.Sleep(100); i++; if (i > 20) return false; }
                return hasExpressInstance.Value;
            }
        }
        public static bool IsSqlExpressInstallerPresent
        {
            // The path is relative, so the check looks in the current working directory.
            get { return File.Exists(SqlInstallerFileName); }
        }
        public static string SqlInstallerFileName
        {
            get
            {
                return "SQLEXPR.EXE";
            }
        }

        /// <summary>
        /// The two tasks run independently and finish in no fixed order.
        /// </summary>
        public static void Initialize()
        {
            ThreadPool.QueueUserWorkItem(o => { hasExpressInstance = TestForSQLExpress(); });
            ThreadPool.QueueUserWorkItem(o => { GetSqlInstanceInfo(); });
        }
        /// <summary>
        /// Returns null when the registry key or its InstallRoot value is missing.
        /// </summary>
        public static string GetRootInstallPath()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Privobex\ProGet", false))
            {
                if (key == null)
                    return null;

                var value = key.GetValue("InstallRoot");

                if (value != null)
                    return value.ToString();
                else
                    return null;
            }
        }

        public static ReadOnlyCollection<SqlInstance> SqlInstances
        {
            get
            {
                // The shared array is wrapped read-only so callers cannot change it.
                if (sqlInstances != null)
                    return Array.AsReadOnly(sqlInstances);
                else
                    return null;
            }
        }

        private static IEnumerable<string> GetSqlInstances()
        {
            var instance = SqlDataSourceEnumerator.Instance;
            // This runs on a thread-pool thread, where an exception would end the process: an
            // enumeration that fails (Mono has none) lists no instance.
            DataTable table;
            try
            {
                table = instance.GetDataSources();
            }
            catch (Exception)
            {
                yield break;
            }

            foreach (DataRow row in table.Rows)
            {
                if(string.Equals(row[0].ToString(), Environment.MachineName, StringComparison.InvariantCultureIgnoreCase))
                    yield return row[2].ToString();
            }
        }
        /// <summary>
        /// Each instance is reached at localhost with Windows authentication, and an empty instance
        /// name means the default instance. An instance that cannot be opened or queried is still
        /// listed, with an empty version. The field is assigned only once, at the end, so readers
        /// see either null or the complete list.
        /// </summary>
        private static void GetSqlInstanceInfo()
        {
            var list = new List<SqlInstance>();
            foreach (string instance in GetSqlInstances())
            {
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = "localhost";
                builder.IntegratedSecurity = true;

                if (!string.IsNullOrEmpty(instance))
                {
                    builder.DataSource = builder.DataSource + @"\" + instance;
                }

                try
                {
                    using (var conn = new SqlConnection(builder.ToString()))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand("select @@version", conn))
                        {
                            var version = cmd.ExecuteScalar();
                            list.Add(new SqlInstance(instance, version.ToString()));
                        }
                    }
                }
                catch
                {
                    list.Add(new SqlInstance(instance, string.Empty));
                }
            }

            sqlInstances = list.ToArray();
        }

        /// <summary>
        /// Tries the first named instance and then the second, each with a 5-second connect
        /// timeout, so a machine with neither can take about ten seconds to return false. Any
        /// connection error counts as absent.
        /// </summary>
        private static bool TestForSQLExpress()
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = @"localhost\ProGet";
            builder.IntegratedSecurity = true;
            builder.ConnectTimeout = 5;

            try
            {
                using (var conn = new SqlConnection(builder.ToString()))
                    conn.Open();

                return true;
            }
            catch
            {
            }

            // if ProGet is not found, check for BuildMaster instance which will work
            // since it's the same
            builder = new SqlConnectionStringBuilder();
            builder.DataSource = @"localhost\BuildMaster";
            builder.IntegratedSecurity = true;
            builder.ConnectTimeout = 5;

            try
            {
                using (var conn = new SqlConnection(builder.ToString()))
                    conn.Open();

                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
