/*
 * Renders the database administration page: one status box chosen from the current backend and
 * configuration, then the masked connection string, version details and database properties.
 * CreateChildControls reads the configuration, the database info and any recorded PostgreSQL
 * migration execution once. It then picks at most one status box through an ordered chain of
 * conditions. ExitMigrationMode handles the postback from one of those boxes: it clears the
 * migration-mode flag and redirects back here. GetConnectionStringForDisplay is internal static,
 * so it can be called without a page instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [CanonicalUrl("/administration/database")]
    [PageTitle("Database Overview Page")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageServerConfiguration)]
    internal sealed class DatabaseOverviewPage : ProGetSimplePage
    {
        /// <summary>
        /// Called with no arguments; ExitMigrationMode uses it to reload this page after changing
        /// configuration.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseOverviewPage>();

        /// <summary>
        /// Builds the page in one pass. The banner and an empty container are added first, and the
        /// container is filled at the end, once the status box and the tables are ready.
        /// </summary>
        protected override void CreateChildControls()
        {
            var mainContainer = new ContentContainer();

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                mainContainer
            );

            // Runs before every ProGetConfig read in this method, so the Web, Service and
            // Diagnostics values below are read after the cache reset.
            ProGetConfig.InvalidateCache();
            // May return null; every use below goes through dbInfo?. or a null check and falls
            // back to "Unknown" or "unknown".
            var dbInfo = DB.Database_GetInfo();
            
            var postgresEnabled = SharedConfig.PostgresEnabled;

            Executions_Extended migrationExec = null;

            // The execution is looked up only when an id is recorded; otherwise migrationExec
            // stays null, which both the migration-mode branch and the PostgreSQL branch check.
            if (ProGetConfig.Web.PostgresMigrationExecutionId != null)
            {
                migrationExec = DB.Executions_GetExecution(ProGetConfig.Web.PostgresMigrationExecutionId);
            }

            InfoBox confirmationInfoBox = null;
            // The branches are ordered and exclusive, so at most one box is built. Migration mode
            // comes first, then the enhanced-monitoring opt-in, then the db_owner check, then the
            // PostgreSQL warning, then the migration invite. If none matches, confirmationInfoBox
            // stays null; for example, SQL Server with monitoring on and db_owner granted while
            // hosted in IIS.
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                confirmationInfoBox = InfoBox.Error(
                    new H2("Database Migration Mode: API & Scheduled Jobs are Disabled"),
                    new P("ProGet is currently in ", new I("Database Migration Mode"), " and all API endpoints (including feeds) will return an error code.")
                );
                
                // The exit button appears when no execution was found or when its run state code
                // differs from "X"; only an execution in state "X" gets the log link instead.
                if (migrationExec == null || migrationExec.ExecutionRunState_Code != "X")
                {
                    confirmationInfoBox.Controls.Add(
                        new P("However, there is no migration currently running. This behavior is expected if you just reverted to Microsoft SQL Server."),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Exit Migration Mode (Reenable API & Scheduled Jobs)", this.ExitMigrationMode)
                        )
                    );
                }
                else
                {
                    confirmationInfoBox.Controls.Add(
                        new ActionButtonContainer
                        (
                            new ButtonLink(ExecutionDetailsPage.BuildUrl(migrationExec.Execution_Id), "View Migration Logs")
                        )
                    );
                }
            }
            else if (ProGetConfig.Diagnostics.SqlServerDbo != true)
            {
                confirmationInfoBox = InfoBox.Warning(
                    new H2("Enhanced Database Monitoring & Maintenance Now Available"),
                    new P("ProGet now includes the ability to monitor and maintain its SQL Server database, as well as perform tasks like exporting or migrating data."),
                    new P("Enabling this feature will also simplify database updates; instead of running upgrade scripts via the TordeLin, ProGet will update the database during startup, making it easier to detect errors."),
                    new P("There is no downside to enabling this feature and you will still be able to downgrade to earlier versions. Enabling will edit the ", PrivobexDocsLink.ConfigurationFile("configuration file"), ", which is why it's opt-in feature. See the ", PrivobexDocsLink.DatabaseMonitoringAndMaintenance(), " documentation to learn more."),
                    new ActionButtonContainer(
                        new ButtonLink(ConfigureSqlServerDboPage.BuildUrl(), "Enable Feature") { Color = ButtonColor.Blue, Solid = true }.ToModalLink()
                    )
                );
            }
            else if (DB.CheckSqlServerDbo() != YNIndicator.Yes)
            {
                confirmationInfoBox = InfoBox.Warning(
                    new H2("The ProGet Database is missing the db_owner role in SQL Server"),
                    new P("The database user specified in the connection string (or used via integrated authentication) must be a member of the db_owner role."),
                    new P("To make ProGet a db_owner, run the \"[UpdateProGetUsersToDbo]\" stored procedure in the ProGet database from a user with the db_owner role. ", "If this message still appears, you will need to manually add the connection string user as a db_owner on your ProGet database."),
                    new P("See the ", PrivobexDocsLink.DatabaseMonitoringAndMaintenance(), " documentation for more information.")
                );
            }
            else if (SharedConfig.PostgresEnabled)
            {
                confirmationInfoBox = InfoBox.Warning(
                    new H2("ProGet is Using the Experimental PostgreSQL Backend"),
                    new P(new B("This is not recommended for production environments"), ". Any configuration changes made or packages added/deleted while using the PostgreSQL backend will be lost if you revert to the Microsoft SQL Server backend. See the ", PrivobexDotComLinks.PostgresPreviewBlog("Postgres Technical Preview Blog Article"), " to learn more.")
                );

                // IIS hosting adds a paragraph to the same warning rather than a separate box.
                if (RestartMan.IISHosted)
                {
                    confirmationInfoBox.Controls.Add(new P("ProGet is currently hosted in IIS, which is not supported at this time with the PostgreSQL backend."));
                }

                confirmationInfoBox.Controls.Add(
                    new ActionButtonContainer
                    (
                        new ButtonLink(ExecutionDetailsPage.BuildUrl(migrationExec?.Execution_Id ?? 0), "View Migration Logs")
                        { 
                            Visible = migrationExec != null,
                            Color = ButtonColor.Gray,
                            Solid = false,
                        },
                        new ButtonLink(Migration.RevertMigrationPage.BuildUrl(), "Revert to Microsoft SQL Server").ToModalLink()
                    )
                );
            }
            else if (!RestartMan.IISHosted)
            {
                confirmationInfoBox = new CuteInfoBox(
                    "ProGet 2025 Preview Feature: PostgreSQL Backend",
                    new SimplePageControl
                    (
                        new P("ProGet 2025 will include an embedded database engine (PostgreSQL) for indexing files/packages and storing software configuration.\nThis engine will replace Microsoft SQL Server and make ProGet even easier to maintain."),
                        new P("To try out the new database backend, you'll need to migrate data from your existing database (Microsoft SQL Server).\nIf there are any issues, you can revert to SQL Server."),
                        new P("Note that Microsoft SQL Server will continue to be supported as a database backend through at least ProGet 2026."),
                        new ActionButtonContainer(
                            new ButtonLink(Migration.MigrateToPostgresPage.BuildUrl(), "Begin PostgreSQL Migration »").ToModalLink()
                        )
                    ),
                    "migrate-sql.svg"
                );
            }

            // Name and collation apply to both backends; the SQL Server rows are appended below
            // only when PostgreSQL is off.
            var dbPropsTable = new AhTable
            (
                new AhTableRow(
                    "Name:",
                    dbInfo?.Database_Name ?? "Unknown"
                ),
                new AhTableRow(
                    "Collation:",
                    dbInfo?.Collation_Name ?? "Unknown"
                )
            ) { Class = "details" };

            if (!SharedConfig.PostgresEnabled)
            {
                // The flag rows print "unknown" when dbInfo or the flag is null, and otherwise the
                // bool result of == 1, so 1 shows True and 0 shows False. Recovery model prints
                // both text and number, so a null dbInfo gives "Unknown (-1)". The [disable] and
                // [manual update] links render only when SqlServerDbo is true.
                dbPropsTable.Body.Rows.AddRange(
                [
                    new AhTableRow(
                        "Enhanced Monitoring: ",
                        new AhTableCell(
                            (ProGetConfig.Diagnostics.SqlServerDbo == true ? "Enabled" : "Disabled") + " ",
                            new A(ConfigureSqlServerDboPage.BuildUrl(), "[disable]") { Visible = ProGetConfig.Diagnostics.SqlServerDbo == true }.ToModalLink()
                        )
                    ),
                    new AhTableRow(
                        "Recovery Model:",
                        $"{dbInfo?.RecoveryModelDesc_Text ?? "Unknown"} ({dbInfo?.RecoveryModel ?? -1})"
                    ),
                    new AhTableRow(
                        "Read Committed Snapshot:",
                        $"{((dbInfo == null || dbInfo.IsReadCommittedSnapshotOn == null) ? (object)"unknown" : (dbInfo.IsReadCommittedSnapshotOn == 1))}"
                    ),
                    new AhTableRow(
                        "Auto Update Stats:", 
                        new AhTableCell    
                        (
                            $"{((dbInfo == null || dbInfo.IsAutoUpdateStatsOn == null) ? (object)"unknown" : (dbInfo.IsAutoUpdateStatsOn == 1))} ",
                            new A(UpdateStatisticsPage.BuildUrl(), "[manual update]") { Visible = ProGetConfig.Diagnostics.SqlServerDbo == true }.ToModalLink()
                        )
                    )
                ]);
            }

            // Render order is status box, connection string, environment details, then database
            // details. The Web UI version comes from the informational version attribute of the
            // assembly that contains ProGetSimplePage, and is null if that attribute is absent.
            mainContainer.Controls.Add(
                confirmationInfoBox,
                new TitledContainer
                (
                    "Connection String",
                    new AhTable
                    (
                        new AhTableRow(GetConnectionStringForDisplay())
                    )
                ),
                new TitledContainer
                (
                    "Environment Details",
                    new AhTable
                    (
                        new AhTableRow(
                            "Web UI:",
                            typeof(ProGetSimplePage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                        ),
                        new AhTableRow(
                            "DB Schema:",
                            ProGetConfig.Diagnostics.DbVersion ?? "Unknown"
                        ),
                        new AhTableRow(
                            "Database Server:",
                            dbInfo?.ServerVersion_Text ?? "Unknown"
                        )
                    ) { Class = "details" }
                ),
                new TitledContainer
                (
                    new TitledContainerHeading("Database Details"),
                    dbPropsTable
                )
            );
        }

        /// <summary>
        /// Attaches this page's own stylesheet, at a path that mirrors this source file's location.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/administration/database/databaseoverviewpage.cs.css"));

        /// <summary>
        /// Postback handler for the exit button. Clearing DisableApiAndJobs and then redirecting
        /// forces a fresh request, so the page is rebuilt and reads the setting again.
        /// </summary>
        private void ExitMigrationMode()
        {
            ProGetConfig.Service.DisableApiAndJobs = false;
            base.Context.Response.Redirect(BuildUrl());
        }

        /// <summary>
        /// A non-empty SQL Server connection string takes precedence; only when it is null or empty
        /// is the PostgreSQL string parsed. In either branch, a non-blank password is replaced by
        /// ten asterisks whatever its real length. The string is then rebuilt by the provider's
        /// builder, so key names and order follow the builder's formatting rather than the
        /// configured text.
        /// </summary>
        internal static string GetConnectionStringForDisplay()
        {
            if (!string.IsNullOrEmpty(SharedConfig.ConnectionString))
            {
                var csb = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(SharedConfig.ConnectionString);
                if (!string.IsNullOrWhiteSpace(csb.Password))
                {
                    // Only the password is changed; every other key is kept.
                    csb.Password = new string('*', 10);
                }

                return csb.ToString();

            }
            else
            {
                // Same masking as the SQL Server branch, using Npgsql's builder so PostgreSQL key
                // names are recognised.
                var npgsb = new Npgsql.NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString);
                if (!string.IsNullOrWhiteSpace(npgsb.Password))
                {
                    npgsb.Password = new string('*', 10);
                }

                return npgsb.ToString();
            }
        }
    }
}
