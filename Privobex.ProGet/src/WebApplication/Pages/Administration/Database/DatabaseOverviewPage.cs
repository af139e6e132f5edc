/*
 * Builds the database administration page, which shows one status banner and then a details table
 * for whichever database backend is active. The banner is chosen in priority order: database
 * migration mode first, then a failed SQL Server db_owner check, then the PostgreSQL backend with
 * a migration record, and last an offer to migrate off SQL Server. All branches share one details
 * table of common rows. The PostgreSQL branch appends backup, transaction-age and logging rows to
 * it after it has been placed in its container, and adds a top-tables grid. The SQL Server branch
 * appends recovery-model, snapshot and statistics rows.
 */
using System.Data;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DatabaseMan;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Microsoft.Data.SqlClient;
using Npgsql;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

/// <summary>
/// The page is reachable only by users granted the AdministerOther secured task, and its canonical
/// address is what BuildUrl resolves to.
/// </summary>
[CanonicalUrl("/administration/database")]
[PageTitle("Database Overview Page")]
[SecuredTaskRequired(ProGetSecuredTask.VirtualApi_AdministerOther)]
internal sealed class DatabaseOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// Used for the active Overview tab and as the redirect target after leaving migration mode.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseOverviewPage>();

    /// <summary>
    /// Control flow is a single pass: tabs and banner first, then one status box, then the details
    /// table and backend-specific sections, all added to the same tabs container in that order.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        var tabs = new ContentContainer(
            new SolidTabs(
                new Tab("Overview", BuildUrl(), true),
                new Tab("Tables & Data Storage", DatabaseTablesPage.BuildUrl(), false)
            )
        );

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            tabs
        );

        // make sure config is fresh
        ProGetConfig.InvalidateCache();

        // The result can be null, so every use below goes through a null-conditional access that
        // falls back to "Unknown" or -1.
        var databaseInfo = DB.Database_GetInfo();

        // Captured once and used only to pick the details layout further down; the banner
        // conditions read SharedConfig.PostgresEnabled again directly.
        bool isPostgres = SharedConfig.PostgresEnabled;

        // Stays null unless the web config stores a migration execution id, so later branches must
        // handle a missing execution.
        Executions_Extended? migrationExecution = null;
        if (ProGetConfig.Web.PostgresMigrationExecutionId is int executionId)
            migrationExecution = DB.Executions_GetExecution(ProGetConfig.Web.PostgresMigrationExecutionId);

        // Only the first matching condition in this if/else-if chain adds a status box, so
        // migration mode hides the db_owner and backend banners.
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            InfoBox errorBox = InfoBox.Error(
                new H2("Database Migration Mode: API & Scheduled Jobs are Disabled"),
                new P("ProGet is currently in ", new I("Database Migration Mode"), " and all API endpoints (including feeds) will return an error code.")
            );

            // A missing execution or any run state code other than "X" is treated as no migration
            // running, so the exit button is offered; otherwise the log link is shown.
            if (migrationExecution?.ExecutionRunState_Code is not "X")
            {
                errorBox.Controls.Add(
                    new P("However, there is no migration currently running. This behavior is expected if you just reverted to Microsoft SQL Server."),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Exit Migration Mode (Reenable API & Scheduled Jobs)",
                            () =>
                            {
                                // Clearing the flag and then redirecting reloads the page, so it
                                // renders in the normal, non-migration state.
                                ProGetConfig.Service.DisableApiAndJobs = false;
                                this.Context.Response.Redirect(BuildUrl());
                            }
                        )
                    )
                );
            }
            else
            {
                // The execution cannot be null here, because a null execution already matches the
                // "is not" pattern above.
                errorBox.Controls.Add(
                    new ActionButtonContainer(
                        new ButtonLink(ExecutionDetailsPage.BuildUrl(migrationExecution.Execution_Id), "View Migration Logs")
                    )
                );
            }

            tabs.Controls.Add(errorBox);
        }
        else if (DB.CheckSqlServerDbo() != true)
        {
            tabs.Controls.Add(
                InfoBox.Error(
                    new H2("The ProGet Database is missing the db_owner role in SQL Server"),
                    new P("The database user specified in the connection string (or used via integrated authentication) must be a member of the db_owner role."),
                    new P("To make ProGet a db_owner, run the \"[UpdateProGetUsersToDbo]\" stored procedure in the ProGet database from a user with the db_owner role. ",
                        "If this message still appears, you will need to manually add the connection string user as a db_owner on your ProGet database."),
                    new P("See the ", PrivobexDocsLink.DatabaseMonitoringAndMaintenance("Database Monitoring and Maintenance"), " documentation for more information.")
                )
            );
        }
        else if (SharedConfig.PostgresEnabled && migrationExecution != null && !string.IsNullOrEmpty(SharedConfig.ConnectionString))
        {
            // Shown only when PostgreSQL is enabled, a migration execution is recorded and a SQL
            // Server connection string still exists to revert to.
            tabs.Controls.Add(
                InfoBox.Info(
                    new H2("ProGet is Using the PostgreSQL Backend"),
                    new P("Any configuration changes made or packages added/deleted while using the PostgreSQL backend will be lost if you revert to the Microsoft SQL Server backend. "),
                    new ActionButtonContainer(
                        new ButtonLink(ExecutionDetailsPage.BuildUrl(migrationExecution?.Execution_Id ?? 0), "View Migration Logs")
                        {
                            Visible = migrationExecution != null,
                            Color = ButtonColor.Warning,
                            Solid = false
                        },
                        new ButtonLink(RevertMigrationPage.BuildUrl(), "Revert to Microsoft SQL Server").ToModalLink()
                    )
                )
            );
        }
        else if (!SharedConfig.PostgresEnabled)
        {
            // Shown only while on SQL Server; PostgreSQL without a migration record or SQL Server
            // string gets no banner. Linux hosts get the Docker-specific migration page.
            tabs.Controls.Add(
                new CuteInfoBox(
                    "PostgreSQL Backend",
                    new SimplePageControl(
                        new P("ProGet includes an embedded database engine (PostgreSQL) for indexing files/packages and storing software configuration.\nThis engine can replace Microsoft SQL Server and make ProGet even easier to maintain."),
                        new P("To try out the new database backend, you'll need to migrate data from your existing database (Microsoft SQL Server).\nIf there are any issues, you can revert to SQL Server."),
                        new P("Note that Microsoft SQL Server will continue to be supported as a database backend through at least ProGet 2026."),
                        new ActionButtonContainer(
                            new ButtonLink(OperatingSystem.IsLinux() ? MigrateToPostgresOnDockerPage.BuildUrl() : MigrateToPostgresPage.BuildUrl(), "Begin PostgreSQL Migration »").ToModalLink()
                        )
                    ),
                    "migrate-sql.svg"
                )
            );
        }

        // Rows common to both backends; each branch below appends its own rows to this same
        // instance.
        var generalInfoTable = new AhTable(
            new AhTableRow([
                "Name:",
                new AhTableCell(databaseInfo?.Database_Name ?? "Unknown")
            ]),
            new AhTableRow([
                "Collation:", databaseInfo?.Collation_Name ?? "Unknown"
            ]),
            new AhTableRow([
                "Connection String:", GetSanitizedConnectionString()
            ]),
            new AhTableRow([
                "DB Schema:", ProGetConfig.Diagnostics.DbVersion ?? "Unknown"
            ]),
            new AhTableRow([
                "Database Server:", databaseInfo?.ServerVersion_Text ?? "Unknown"
            ])
        )
        {
            Class = "details"
        };

        // Uses the value captured earlier rather than re-reading the config.
        if (isPostgres)
        {
            // Export is always linked, while the import link is hidden on the sandbox edition.
            tabs.Controls.Add(new TitledContainer(
                new TitledContainerHeading(
                    "Database Details",
                    new A(ExportDatabasePage.BuildUrl(), "export").ToModalLink(),
                    new SimplePageControl(
                        " | ",
                        new A(ImportDatabasePage.BuildUrl(), "import").ToModalLink()
                    ) { Visible = !LicensingInformation.IsSandboxEdition }
                ),
                generalInfoTable)
            );

            if (SharedConfig.EmbeddedDatabaseEnabled)
            {
                // Takes the first scheduled task whose type code is "DatabaseBackup"; when none
                // exists the row shows an error instead of a schedule.
                var backupJob = DB.ScheduledTasks_GetScheduledTasks().FirstOrDefault(d => d.ScheduledTaskType_Code == "DatabaseBackup");
                if (backupJob == null)
                {
                    generalInfoTable.AddRow("Backup Job:", InfoBlock.Error("Unknown: Job Missing (try restarting ProGet)"));
                }
                else
                {
                    // An active job shows its cron schedule as readable text, an inactive one
                    // shows "disabled", and the configure link appears in both cases.
                    generalInfoTable.AddRow("Backup Job:",
                            new AhTableCell(
                                backupJob.Active_Indicator
                                        ? (object)new SimpleCronExpression(backupJob.CronExpression_Text).GetDescription()
                                        : new I("disabled"),
                                " ",
                                new A(ConfigureBackupJobPage.BuildUrl(), "[configure]").ToModalLink()));
                }
            }
            else
            {
                // Without the embedded database there is no backup job to look up, so only a fixed
                // note is shown.
                generalInfoTable.AddRow("Backup Job:", "Only available with Embedded Database");
            }

            // The request's cancellation token is passed through; a null result skips the
            // transaction age, logging and top-table sections together.
            var postgresStats = await DatabaseMan.GetDatabaseInfoAsync(this.Context.CancellationToken);
            if (postgresStats is not null)
            {
                // Thresholds are checked top-down: an age of 1,200,000,000 gives an error,
                // 750,000,000 gives a warning, and 100,000,000 is healthy. All three link to the
                // vacuum freeze page.
                var xidInfo = postgresStats.TransactionIdAge switch
                {
                    >= 1_000_000_000 => InfoBlock.Error(new A(VacuumFreezeDatabasePage.BuildUrl(), "Action Recommended").ToModalLink()),
                    >= 500_000_000 => InfoBlock.Warning(new A(VacuumFreezeDatabasePage.BuildUrl(), "Monitor").ToModalLink()),
                    _ => new InfoBlock(InfoBlockType.Clear, new A(VacuumFreezeDatabasePage.BuildUrl(), "Healthy").ToModalLink()) { Solid = false },
                };
                generalInfoTable.AddRow("Transaction ID Age:", new AhTableCell(postgresStats.TransactionIdAge, " ", xidInfo));

                // An enabled logging setting is flagged as a warning, and an inactive one is shown
                // as clear; both link to the logging configuration page.
                if (DatabaseMan.IsPostgresLoggingEnabled())
                {
                    generalInfoTable.AddRow("Logging:", new AhTableCell(InfoBlock.Warning(new A(ConfigureDatabaseLoggingPage.BuildUrl(), "Enabled").ToModalLink())));
                }
                else
                {
                    generalInfoTable.AddRow("Logging:", new AhTableCell(new InfoBlock(InfoBlockType.Clear, new A(ConfigureDatabaseLoggingPage.BuildUrl(), "Inactive").ToModalLink()) { Solid = false }));
                }

                // Descending on a bool puts true first, so tables with Size of at least 1,000,000
                // or 1,000 total tuples rank ahead of all others. Ties are broken by bloat, then
                // by total tuples, and only ten are kept. For example, a large table with 0.1
                // bloat outranks a small table with 0.9 bloat.
                var biggestTables = postgresStats.TableStats
                    .OrderByDescending(t => t.Size >= 1_000_000 || t.LiveTuples + t.DeadTuples >= 1_000)
                    .ThenByDescending(t => t.Bloat)
                    .ThenByDescending(t => t.LiveTuples + t.DeadTuples)
                    .Take(10);

                // The header row and the per-row values below must stay in the same six-column
                // order.
                var biggestTablesTable = new AhTable(
                    headerRow: new AhTableHeaderRow("Table", "Size", "Rows", "Wasted Space", "Last Vacuum", "Last Analyze")
                );

                foreach (var t in biggestTables)
                {
                    // Bloat uses the P0 format, so 0.25 prints as a whole-number percentage. Each
                    // date column shows the later of the manual and automatic timestamps, with "
                    // (auto)" appended only when the automatic one is strictly later; nulls
                    // compare as DateTime.MinValue.
                    biggestTablesTable.AddRow(
                        t.Name,
                        WUtil.FormatSize(t.Size),
                        WUtil.FormatCount(t.LiveTuples),
                        $"{t.Bloat:P0} ({WUtil.FormatCount(t.DeadTuples)} dead)",
                        WUtil.FormatUtcDateTime(Max(t.LastVacuum, t.LastAutoVacuum), DateTimeFormat.Short) + ((t.LastAutoVacuum ?? DateTime.MinValue) > (t.LastVacuum ?? DateTime.MinValue) ? " (auto)" : ""),
                        WUtil.FormatUtcDateTime(Max(t.LastAnalyze, t.LastAutoAnalyze), DateTimeFormat.Short) + ((t.LastAutoAnalyze ?? DateTime.MinValue) > (t.LastAnalyze ?? DateTime.MinValue) ? " (auto)" : ""));
                }

                // The vacuum & analyze link in the heading opens as a modal.
                tabs.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("Top Table Statistics", new A(VacuumDatabasePage.BuildUrl(), "vacuum & analyze").ToModalLink()),
                        biggestTablesTable
                    )
                );

                // Nulls compare as default(DateTime) and ties return b, so with a null and b set
                // it returns b, and with both null it returns null.
                static DateTime? Max(DateTime? a, DateTime? b) => a.GetValueOrDefault() > b.GetValueOrDefault() ? a : b;
            }
        }
        else
        {
            // Renders the description text with the numeric code in parentheses, e.g. "Unknown
            // (-1)" when no info was read.
            object recoveryModelInfo = $"{databaseInfo?.RecoveryModelDesc_Text ?? "Unknown"} ({databaseInfo?.RecoveryModel ?? -1})";
            // A recovery model code of 1 wraps the text in a warning block whose tooltip carries
            // the explanation.
            if (databaseInfo?.RecoveryModel == 1)
                recoveryModelInfo = new InfoBlock(InfoBlockType.Warning, recoveryModelInfo) { Title = "This should be SIMPLE; a FULL recovery model is not required for ProGet, but this setting will cause \nperformance to severely be degraded." };

            // Renders "unknown" when the value is null, otherwise the bool result of comparing
            // with 1, which prints as "True" or "False".
            object rrcsValue = $"{(databaseInfo?.IsReadCommittedSnapshotOn == null ? "unknown" : (databaseInfo.IsReadCommittedSnapshotOn == 1))}";
            // Anything but 1, including null, gets the warning, so "unknown" is flagged too.
            if (databaseInfo?.IsReadCommittedSnapshotOn != 1)
                rrcsValue = new InfoBlock(InfoBlockType.Warning, rrcsValue) { Title = "This should be True; disabling RCS will cause performance to severely be degraded." };

            // Rows are added straight to the table body, after the common rows built above.
            generalInfoTable.Body.Rows.AddRange(
            [
                new AhTableRow([
                    "Recovery Model:", recoveryModelInfo
                ]),
                new AhTableRow([
                    "Read Committed Snapshot:", rrcsValue
                ]),
                new AhTableRow([
                    "Auto Update Stats:",
                    new AhTableCell(
                        $"{(databaseInfo?.IsAutoUpdateStatsOn == null ? "unknown" : (databaseInfo.IsAutoUpdateStatsOn == 1))} ",
                        new A(UpdateStatisticsPage.BuildUrl(), "[manual update]").ToModalLink()
                    )
                ])
            ]);

            // The SQL Server heading offers export only; import is linked solely in the PostgreSQL
            // branch.
            tabs.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Database Details", new A(ExportDatabasePage.BuildUrl(), "export").ToModalLink()),
                generalInfoTable)
            );
        }
    }

    protected override void AddSideBySideResources()
    {
        // The page stylesheet is included before the base class adds its own resources.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/database/databaseoverviewpage.cs.css"));

        base.AddSideBySideResources();
    }

    /// <summary>
    /// An empty SQL Server connection string means the PostgreSQL connection string is the one
    /// shown. In either case a non-blank password is replaced by ten asterisks, so its real length
    /// is hidden, and a blank password is left as it is.
    /// </summary>
    private static string GetSanitizedConnectionString()
    {
        if (string.IsNullOrEmpty(SharedConfig.ConnectionString))
        {
            var builder = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString);
            if (!string.IsNullOrWhiteSpace(builder.Password))
            {
                builder.Password = new string('*', 10);
            }

            return builder.ToString();
        }
        else
        {
            var builder = new SqlConnectionStringBuilder(SharedConfig.ConnectionString);
            if (!string.IsNullOrWhiteSpace(builder.Password))
            {
                builder.Password = new string('*', 10);
            }

            return builder.ToString();
        }
    }
}
