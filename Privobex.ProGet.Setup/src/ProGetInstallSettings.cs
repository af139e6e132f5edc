/*
 * Holds the values the setup collects for an install or upgrade and derives the strings built from
 * them. The database location is kept as a single connection string without a catalog, and the
 * server, the instance and the full connection string are parsed from it or built on it each time
 * they are read. GetCurrentInstallation rebuilds settings for an existing install from the
 * registry, its Web.config and the database. ToString writes a summary with the password and the
 * license key masked.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;

namespace Privobex.ProGet.Setup
{
    internal sealed class ProGetInstallSettings : InstallSettings
    {
        private string databaseInstance;

        public ProGetInstallSettings()
        {
            // Starting the instance empty lets DatabaseInstance derive it from the connection
            // string until something sets it explicitly.
            this.DatabaseInstance = string.Empty;
            this.DbConnectionStringNoCatalog = "Data Source=localhost; Integrated Security=true";
            this.IntegratedWebServer = true;
        }

        public bool InstallSQL { get; set; }
        public string DatabaseInstance
        {
            get
            {
                // An instance that was set explicitly wins. Otherwise the instance is taken from
                // the part of the data source after the first backslash.
                if (!string.IsNullOrEmpty(this.databaseInstance) || string.IsNullOrEmpty(this.DbConnectionStringNoCatalog))
                    return this.databaseInstance;

                string dsrc = new SqlConnectionStringBuilder(this.DbConnectionStringNoCatalog).DataSource;

                if (string.IsNullOrEmpty(dsrc))
                    return this.databaseInstance;

                // For "localhost\SQLEXPRESS" this gives "SQLEXPRESS". Plain "localhost" splits
                // into one part, so the instance is empty.
                string[] srv = dsrc.Split(new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (srv.Length < 2)
                    return string.Empty;
                else
                    return srv[1];
            }
            set
            {
                this.databaseInstance = value;
            }
        }
        public string DatabaseServer
        {
            get
            {
                string dsrc = new SqlConnectionStringBuilder(this.DbConnectionStringNoCatalog).DataSource;

                if (string.IsNullOrEmpty(dsrc))
                    return string.Empty;

                // Takes everything before the first backslash, so "localhost\SQLEXPRESS" gives
                // "localhost", and a data source with no backslash is returned whole.
                string[] srv = dsrc.Split(new[] { '\\' }, 2, StringSplitOptions.None);
                return srv[0];
            }
        }
        public string Url
        {
            get
            {
                if (this.Port == 80)
                    return "http://localhost";
                else
                    return string.Format("http://localhost:{0}", this.Port);
            }
        }
        public string DbConnectionStringNoCatalog { get; set; }
        public string LicenseKey { get; set; }
        public string EmailAddress { get; set; }
        public string FullName { get; set; }
        public RegistrationMode? RegistrationMode { get; set; }
        public string DatabaseBackupPath { get; set; }
        public bool BackupDatabase { get; set; }

        [MsiParameter("DBCONNSTRING")]
        public string DbConnectionString
        {
            get
            {
                // The catalog is always set to the same database name DUtil creates, whatever
                // catalog the stored string holds.
                var builder = new SqlConnectionStringBuilder(this.DbConnectionStringNoCatalog)
                {
                    InitialCatalog = "ProGet"
                };
                return builder.ToString();
            }
        }

        [MsiParameter("INTEGRATEDSERVER")]
        public bool IntegratedWebServer { get; set; }

        /// <summary>
        /// Returns null when no install root is registered. The catalog is removed from the
        /// Web.config connection string before it is stored, and DbConnectionString adds it back to
        /// open the database and read the saved license key. Any failure in that read passes to the
        /// caller.
        /// </summary>
        public static ProGetInstallSettings GetCurrentInstallation()
        {
            var installPath = DbDetection.GetRootInstallPath();
            if (installPath == null)
                return null;

            var configFilePath = Path.Combine(installPath, @"WebApp\Web.config");

            var installSettings = new ProGetInstallSettings
            {
                IsUpgrade = true,
                InstallRootPath = installPath,
                DbConnectionStringNoCatalog = new SqlConnectionStringBuilder(Detection.ReadConfigValue(configFilePath, "PrivobexLib.DbConnectionString"))
                {
                    InitialCatalog = string.Empty
                }.ToString(),
                BackupDatabase = true,
            };

            using (var conn = new SqlConnection(installSettings.DbConnectionString))
            {
                conn.Open();
                installSettings.LicenseKey = DUtil.GetConfigValue(conn, "WebApp", "LicenseKey");
            }

            return installSettings;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("ProGet {0} Installer Settings", typeof(ProGetInstallSettings).Assembly.GetName().Version);
            sb.AppendLine();
            sb.AppendLine("------------------------------------------------------");
            sb.Append(base.ToString());
            sb.AppendFormat("InstallSQL = {0}", this.InstallSQL);
            sb.AppendLine();
            sb.AppendFormat("DatabaseInstance = {0}", this.DatabaseInstance);
            sb.AppendLine();
            sb.AppendFormat("DbConnectionStringNoCatalog = {0}", this.GetSanitizedConnectionString());
            sb.AppendLine();
            // An empty key is printed as it is, and any other key is shown as XXXXX.
            sb.AppendFormat("LicenseKey = {0}", string.IsNullOrEmpty(this.LicenseKey) ? this.LicenseKey : "XXXXX");
            sb.AppendLine();
            sb.AppendFormat("IntegratedWebServer = {0}", this.IntegratedWebServer);
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the stored connection string cannot be parsed, so that
        /// ToString still succeeds.
        /// </summary>
        private string GetSanitizedConnectionString()
        {
            try
            {
                var csb = new SqlConnectionStringBuilder(this.DbConnectionStringNoCatalog);
                if (!string.IsNullOrEmpty(csb.Password))
                {
                    csb.Password = "XXXXX";
                }
                return csb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
