/*
 * Confirmation modal that runs a scheduled task at once, outside its cron schedule. It creates an
 * execution record for the task and then sends the user to that execution's progress page.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs
{
    [PageTitle("Run Scheduled Job")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [CanonicalUrl("/administration/scheduled-tasks/start")]
    [SecuredTaskRequired(ProGetSecuredTask.EditGlobalAdminSettings)]
    internal sealed class StartScheduledJobPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ScheduledTaskId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RedirectUrl { get; set; }

        public static string BuildUrl(int scheduledTaskId, string redirectUrl = null) => HttpArgumentProvider.BuildUrl<StartScheduledJobPage>(Arg(nameof(ScheduledTaskId), scheduledTaskId), Arg(nameof(RedirectUrl), redirectUrl));

        protected override void CreateChildControls()
        {
            // First throws when no task has the requested id, so an unknown id fails before any
            // control is built.
            var task = DB.ScheduledTasks_GetScheduledTasks().First(t => t.ScheduledTask_Id == this.ScheduledTaskId);

            var btnStart = new PostBackButtonLink("Yes, Run Task", () => {
                // The execution is stamped with the current UTC time and carries the task's id
                // along with its feed and connector ids, which may be null. The returned nullable
                // id is expected to have a value.
                var executionId = DB.Executions_CreateExecution(DateTime.UtcNow, "T", null, null, null, task.ScheduledTask_Id, task.Feed_Id, task.Connector_Id).Value;
                // Closing the modal forwards to the progress page, which receives any RedirectUrl
                // that was passed to this page.
                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, this.RedirectUrl));
            });

            this.MainContent.Add(
                new P("Override scheduling and run ", ScheduledTaskTypes.GetName(task.ScheduledTaskType_Code), " now?"),
                new ActionButtonContainer(btnStart, new CloseModalButtonLink())
            );
        }
    }
}
