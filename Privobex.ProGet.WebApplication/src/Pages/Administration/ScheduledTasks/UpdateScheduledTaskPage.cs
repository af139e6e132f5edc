/*
 * Shows a modal form that edits a scheduled task's cron expression and its enabled flag. The task
 * is loaded by the query id, and its current values prefill both inputs. The cron text is
 * validated on the server by constructing a Quartz CronExpression. The Save postback stores the
 * trimmed expression with the checkbox state and then closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Quartz;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledTasks
{
    [PageTitle("Configure Scheduled Job")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [CanonicalUrl(Url)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSchedules)]
    internal sealed class UpdateScheduledTaskPage : ProGetSimplePageBase
    {
        private const string Url = "/administration/scheduled-tasks/edit";

        [QueryStringArgument]
        public int ScheduledTaskId { get; set; }

        public static string BuildUrl(int scheduledTaskId)
        {
            return HttpArgumentProvider.BuildUrl<UpdateScheduledTaskPage>(Arg(nameof(ScheduledTaskId), scheduledTaskId));
        }

        protected override void CreateChildControls()
        {
            // First throws if no task has the requested id.
            var task = DB.ScheduledTasks_GetScheduledTasks().First(t => t.ScheduledTask_Id == this.ScheduledTaskId);

            // Server validation trims the text and builds a CronExpression from it. Success
            // returns true, and a parse exception becomes a failed ValidationResults carrying the
            // exception's message. Because of the trim, surrounding spaces never cause a
            // rejection.
            var txtCron = new AhTextInput
            {
                Value = task.CronExpression_Text,
                ServerValidate = v =>
                {
                    try
                    {
                        new CronExpression(v.Trim());
                        return true;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResults(false, ex.Message);
                    }
                }
            };

            var chkActive = new AhCheckboxInput
            {
                LabelText = "Enabled",
                Checked = task.Active_Indicator
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // Uses the query id, which equals task.ScheduledTask_Id because the task was
                    // found by it. Trimming keeps the stored text equal to what was validated.
                    DB.ScheduledTasks_UpdateScheduledTask(this.ScheduledTaskId, txtCron.Value.Trim(), chkActive.Checked);
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Schedule (cron format):", txtCron) { HelpText = (LiteralHtml)"This cron expression determines when the task will run. See the <a target=\"_blank\" href=\"https://www.quartz-scheduler.net/documentation/quartz-3.x/tutorial/crontrigger.html\">Quartz Documentation</a> for information about this format as well as examples." },
                new SlimFormField("Options:", chkActive) { HelpText = (LiteralHtml)"If the task is disabled, all other settings on the page are ignored." },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
