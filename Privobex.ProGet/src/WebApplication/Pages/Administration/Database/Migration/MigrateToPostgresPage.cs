/*
 * Confirms and starts the migration from SQL Server to PostgreSQL. Before it renders, it checks
 * four things: a supervisor is available, a PostgreSQL connection string is set, and the embedded
 * database is configured and running. If any check fails, it redirects to the embedded-database
 * setup page with a return URL that points back here. Otherwise the Begin Migration postback
 * queues an execution record that holds a serialized MigrateToPostgresExecution. It then asks the
 * service to run the dispatch executer and closes the modal, sending the parent page to that
 * execution's progress view.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Executions.PostgresMigrator;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;

[CanonicalUrl("/administration/database/migrate-to-postgres")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
internal sealed class MigrateToPostgresPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<MigrateToPostgresPage>();
    protected override async Task CreateChildControlsAsync()
    {
        // The checks short-circuit, so the asynchronous status query runs only after the cheaper
        // checks pass, and only when the embedded database is configured.
        if (!RestartMan.IsSupervisorAvailable
            || string.IsNullOrEmpty(SharedConfig.PostgresConnectionString)
            || !EmbeddedDatabaseMan.IsConfigured
            || await EmbeddedDatabaseMan.GetDatabaseStatusAsync() != EmbeddedDatabaseStatus.Running
            )
        {
            // Passing this page's own URL as returnUrl brings the user back here once setup is
            // finished.
            this.Context.Response.Redirect(InitializeEmbeddedDatabasePage.BuildUrl(returnUrl: BuildUrl()));
            return;
        }

        this.MainContent.Add(new CuteInfoBox(
            "Let's Migrate to PostgreSQL!",
            new SimplePageControl(
                new P("ProGet is ready to migrate from SQL Server to PostgreSQL. After clicking \"Begin Migrate\", you'll be redirected to a status page that will provide detailed logs of the migration."),
                new P("Once the migration is complete, you'll need to manually enable API & Scheduled Jobs again, which you can do from the home page. If you need to revert these changes for any reason, you can navigate to Admin > Database Backend.")
            ),
            "run-shield.svg"
        ));

        this.MainContent.Add(new ActionButtonContainer(
            new PostBackButtonLink("Begin Migration", () =>
            {
                // The work itself lives in the serialized Execution_Xml. The returned id is
                // nullable and is unwrapped with .Value when the progress URL is built.
                var executionId = DB.Executions_CreateExecution(
                    started: DateTime.UtcNow,
                    "O",
                    null,
                    ExecutionName: "Migrate to PostgreSQL",
                    Execution_Xml: Persistence.SerializeToPersistedObjectXml(new MigrateToPostgresExecution())
                );
                // Creating the row only queues the execution. This call asks the service to run
                // the "Execution Dispatch" executer so the queued execution gets processed.
                ProGetServiceMessenger.RunExecuter("Execution Dispatch");
    
                // The second argument is the database overview URL, passed along with the new
                // execution's id.
                this.CloseModalWindow(Executions.ExecutionInProgressPage.BuildUrl(executionId.Value, DatabaseOverviewPage.BuildUrl()));
            }),
            new CloseModalButtonLink()
        ));
    }
}
