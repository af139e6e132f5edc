/*
 * Asks for confirmation, then schedules old download records for purging as a background execution
 * instead of deleting them during the request. Clicking the button serializes a
 * PurgeSqlServerDownloadsExecution state with a one-year cutoff. It stores that state in a new
 * execution record and closes the modal onto the progress page for that execution. No DbCleanupMan
 * and no rollback are involved here.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Cleanup;

[ModalPage(Height = 250)]
[PageTitle("Purge Download Records")]
[CanonicalUrl("/administration/database/cleanup/downloads-mssql")]
[SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
internal sealed class PurgeSqlServerDownloadRecordsPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<PurgeSqlServerDownloadRecordsPage>();

    protected override async Task CreateChildControlsAsync()
    {
        var errorBox = new InfoBox(InfoBoxType.Error) { Visible = false };
        int executionId;

        this.MainContent.Add(
            errorBox,
            InfoBox.Warning(new Privobex.Web.Controls.SimpleHtml.P("Are you sure you want to purge old download records?")),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Purge Download Records",
                    async () =>
                    {
                        // The cutoff is one year before the moment of the click, in UTC.
                        var state = new PurgeSqlServerDownloadsExecution
                        {
                            BeforeDate = DateTime.UtcNow.AddYears(-1)
                        };

                        // The execution stores the state as persisted XML along with its start
                        // time and a description. Value unwraps the returned id.
                        executionId = DB.Executions_CreateExecution(
                            DateTime.UtcNow,
                            "O",
                            null,
                            "Purge old download records",
                            Persistence.SerializeToPersistedObjectXml(state)
                        ).Value;

                        // Rather than refreshing, the modal closes onto the progress page for the
                        // new execution, with the database tables page URL as its second argument.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, DatabaseTablesPage.BuildUrl()));
                    })
                    {
                        // Red, matching the destructive buttons on the other cleanup pages.
                        Color = ButtonColor.Red
                    },
                    new CloseModalButtonLink()
            )
        );
    }
}
