/*
 * Confirms and starts the SQL Server to PostgreSQL migration from a modal. Before rendering
 * anything it checks the prerequisites, and if any is missing it redirects to the embedded
 * database setup page with this page's URL attached. The Begin Migration postback records a new
 * execution holding a serialized MigrateToPostgresExecution. It then asks the service messenger to
 * run the execution dispatcher and closes the modal onto the progress page for that execution.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Executions.PostgresMigrator;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;

[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
[CanonicalUrl("/administration/database/migrate-to-postgres"), ModalPage]
internal sealed class MigrateToPostgresPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<MigrateToPostgresPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // True when any prerequisite is missing: no supervisor, no Postgres connection string,
        // embedded database not configured, or its status not Up. The || chain short-circuits, so
        // the status query runs only when the first three checks pass.
        var isSetup = !RestartMan.IsSupervisorAvailable
            || string.IsNullOrEmpty(SharedConfig.PostgresConnectionString)
            || !EmbeddedDatabaseMan.IsConfigured
            || await EmbeddedDatabaseMan.GetDatabaseStatusAsync() != EmbeddedDatabaseStatus.Up;

        if (isSetup)
        {
            // Hands the setup page this page's URL as the place to come back to.
            Context.Response.Redirect(InitializeEmbeddedDatabasePage.BuildUrl(BuildUrl()));
            // Returning here skips building the confirmation content for a response that is
            // already redirecting.
            return;
        }

        this.MainContent.Add(
            new CuteInfoBox(
                "Let's Migrate to PostgreSQL!",
                new SimplePageControl(
                    new P("ProGet is ready to migrate from SQL Server to PostgreSQL. After clicking \"Begin Migrate\", you'll be redirected to a status page that will provide detailed logs of the migration."),
                    new P("Once the migration is complete, you'll need to manually enable API & Scheduled Jobs again, which you can do from the home page. If you need to revert these changes for any reason, you can navigate to Admin > Database Backend.")
                ),
                "run-shield.svg"
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Begin Migration",
                    () =>
                    {
                        // The execution row is created first so its id can go to the progress
                        // page; .Value reads the id from the call's nullable result.
                        var executionId = DB.Executions_CreateExecution(
                            startDateUtc: DateTime.UtcNow,
                            executionType: "O",
                            executionName: "Migrate to PostgreSQL",
                            executionData: Persistence.SerializeToPersistedObjectXml(new MigrateToPostgresExecution())
                        ).Value;
                        // Called after the row exists, so this dispatcher run comes after the new
                        // execution is stored.
                        ProGetServiceMessenger.RunExecuter("Execution Dispatcher");
                        // The progress page gets the database overview URL as its return target.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, DatabaseOverviewPage.BuildUrl()));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
