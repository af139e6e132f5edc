/*
 * Modal form for changing a scheduled task's cron schedule and enabled flag. The stored values are
 * loaded into a text box and a checkbox, and the cron text is checked on the server by Quartz.
 * Save writes both values back and then closes the modal.
 */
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
using System;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs
{
    [PageTitle("Configure Scheduled Job")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [CanonicalUrl("/administration/scheduled-tasks/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.EditGlobalAdminSettings)]
    internal sealed class UpdateScheduledJobPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ScheduledTaskId { get; set; }

        public static string BuildUrl(int scheduledTaskId) => HttpArgumentProvider.BuildUrl<UpdateScheduledJobPage>(Arg(nameof(ScheduledTaskId), scheduledTaskId));

        protected override void CreateChildControls()
        {
            // First throws if no task matches the id in the query string.
            var task = DB.ScheduledTasks_GetScheduledTasks().First(t => t.ScheduledTask_Id == this.ScheduledTaskId);

            var txtCron = new AhTextInput()
            {
                Value = task.CronExpression_Text,
                ServerValidate = v =>
                {
                    // Quartz's CronExpression throws on bad syntax, and the exception message
                    // becomes the validation error. The text is trimmed here as it is at save
                    // time, so surrounding spaces never fail validation.
                    try
                    {
                        _ = new CronExpression(v.Trim());
                        return true;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResults(false, ex.Message);
                    }
                }
            };

            // The box starts checked only when the stored indicator is Yes.
            var chkActive = new AhCheckboxInput() { LabelText = "Enabled", Checked = task.Active_Indicator == Privobex.Data.YNIndicator.Yes };

            var btnSave = new PostBackButtonLink("Save", () => {
                // The trimmed cron text is stored, matching how the overview page trims it before
                // computing the next run, and the checkbox state is cast explicitly to the
                // indicator type.
                DB.ScheduledTasks_UpdateScheduledTask(
                    this.ScheduledTaskId,
                    txtCron.Value.Trim(),
                     (Privobex.Data.YNIndicator)chkActive.Checked
                );
                // No URL is passed on close, unlike the run page, which forwards to a progress
                // page.
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new SlimFormField("Schedule (cron format):", txtCron)
                {
                    HelpText = new LiteralHtml("This cron expression determines when the task will run. See the <a target=\"_blank\" href=\"https://www.quartz-scheduler.net/documentation/quartz-3.x/tutorial/crontrigger.html\">Quartz Documentation</a> for information about this format as well as examples.")
                },
                new SlimFormField("Options:", chkActive)
                {
                    HelpText = "If the task is disabled, all other settings on the page are ignored."
                },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
