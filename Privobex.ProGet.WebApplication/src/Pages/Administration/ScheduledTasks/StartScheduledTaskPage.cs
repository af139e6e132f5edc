/*
 * Shows a modal that asks for confirmation before running one scheduled task immediately. It loads
 * the task named by the ScheduledTaskId query argument. Its "Yes, Run Task" postback creates an
 * execution record for that task and closes the modal, passing the progress page URL of the new
 * execution.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledTasks
{
    [PageTitle("Run Scheduled Job")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [CanonicalUrl(Url)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSchedules)]
    internal sealed class StartScheduledTaskPage : ProGetSimplePageBase
    {
        private const string Url = "/administration/scheduled-tasks/start";

        /// <summary>
        /// Gets or sets the scheduled task identifier.
        /// </summary>
        [QueryStringArgument]
        public int ScheduledTaskId { get; set; }

        public static string BuildUrl(int scheduledTaskId)
        {
            return HttpArgumentProvider.BuildUrl<StartScheduledTaskPage>(Arg(nameof(ScheduledTaskId), scheduledTaskId));
        }

        protected override void CreateChildControls()
        {
            // First throws if no task has the requested id, so an unknown id never reaches the
            // button.
            var task = DB.ScheduledTasks_GetScheduledTasks().First(t => t.ScheduledTask_Id == this.ScheduledTaskId);

            var btnSave = new PostBackButtonLink(
                "Yes, Run Task",
                () =>
                {
                    // Records the execution with the current UTC time, type code "T", and the
                    // task's id together with its feed and connector ids. .Value assumes the call
                    // returns an id.
                    var autoExecId = DB.Executions_CreateExecution(
                        DateTime.UtcNow,
                        "T",
                        null,
                        null,
                        null,
                        task.ScheduledTask_Id,
                        task.Feed_Id,
                        task.Connector_Id
                    ).Value;

                    // Passes the progress URL for the new execution id while closing the modal.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(autoExecId));
                }
            );

            this.MainContent.Add(
                new P("Override scheduling and run " + task.ScheduledTaskType_Code + " now?"),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
