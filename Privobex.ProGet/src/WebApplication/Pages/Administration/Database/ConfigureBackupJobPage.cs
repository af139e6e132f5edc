/*
 * Builds a modal page for editing the database backup scheduled task and the settings stored
 * alongside it. It looks up the scheduled task whose type code is "DatabaseBackup". If there is no
 * such task, the page shows only an error and a close button. Otherwise it fills the inputs from
 * the service and retention configuration and shows the task's cron schedule as read-only text,
 * with a link to the schedule editor. Save writes the directory and retention count back to
 * configuration, updates only the task's active flag, and then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[ModalPage]
[CanonicalUrl("/administration/database/backup")]
[PageTitle("Configure Backup Job")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureSystem)]
internal sealed class ConfigureBackupJobPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureBackupJobPage>();

    protected override void CreateChildControls()
    {
        // The first task with a matching type code is used. Every later step reads its id, cron
        // text and active flag.
        var task = DB.ScheduledTasks_GetScheduledTasks(null).FirstOrDefault(d => d.ScheduledTaskType_Code == "DatabaseBackup");
        if (task == null)
        {
            this.MainContent.Add(
                 InfoBox.Error("DatabaseBackup task missing. Try restarting ProGet to resolve this error."),
                 new ActionButtonContainer(
                     new CloseModalButtonLink()
                 )
             );
            // Returning early leaves the page with only the error and close button, so nothing
            // below can touch a null task.
            return;
        }

        // This is only a warning. The form is still built and Save still works when the embedded
        // database is off.
        if (!SharedConfig.EmbeddedDatabaseEnabled)
            this.MainContent.Add(InfoBox.Warning("Automatic database backup is only supported with the embedded database. Enabling this will cause an error when running"));

        var chkActive = new AhCheckboxInput("Create backups on the schedule specified above") { Checked = task.Active_Indicator };
        // The retention checkbox has no setting of its own. It is checked exactly when the stored
        // count is above zero, so a count of 0 means old backups are kept.
        var chkRetain = new AhCheckboxInput("Delete old backup files") { Checked = ProGetConfig.Retention.KeepDatabaseBackupCount > 0 };

        var txtDirectory = new AhTextInput()
        {
            Value = ProGetConfig.Service.DatabaseBackupDirectory,
            Placeholder = @"e.g. c:\Backups\ProGetDatabase",
            ServerValidate = v => System.IO.Directory.Exists(v) ? true : new ValidationResults(false, "Directory does not exist")
        };
        var txtRetain = new AhTextInput()
        {
            Type = ValidationType.Int,
            Value = ProGetConfig.Retention.KeepDatabaseBackupCount.ToString(),
            Placeholder = "e.g. 3",
            Style = "width:100px;"
        };

        this.MainContent.Add(
            InfoBox.Info(
                new H2("A Database Backup is Not a Full Backup"),
                new P("The database index is only a portion of ProGet; you will also need to backup your package files and configuration if you want a complete backup. "),
                new P("See our", PrivobexDocsLink.BackupAndRestore("Backup & Restore"), " documentation to learn more.")
            ),
            new SlimFormField("Backup file directory:", txtDirectory),
            new SlimFormField("Schedule:", new SimpleCronExpression(task.CronExpression_Text).GetDescription()),
            new SlimFormField(
                "Options:",
                new Div(chkActive),
                new Div(chkRetain)
            ),
            new Hideable(
                new SlimFormField(
                    "Backup retention",
                    "keep ",
                    txtRetain,
                    " backup files"
                )
            )
            {
                Hideable.ShowIfChecked(chkRetain)
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(UpdateScheduledJobPage.BuildUrl(task.ScheduledTask_Id), "Update Schedule...") { Color = ButtonColor.Teal }
                ),
                new PostBackButtonLink("Save", () =>
                {
                    ProGetConfig.Service.DatabaseBackupDirectory = txtDirectory.Value.Trim();
                    // Unchecked always stores 0, whatever the text box holds. Checked with "5"
                    // stores 5, and a null result from AH.ParseInt falls back to 0, which also
                    // turns retention off.
                    ProGetConfig.Retention.KeepDatabaseBackupCount = chkRetain.Checked ? AH.ParseInt(txtRetain.Value) ?? 0 : 0;

                    // The existing cron text is passed back unchanged, so only the active flag
                    // changes here.
                    DB.ScheduledTasks_UpdateScheduledTask(task.ScheduledTask_Id, task.CronExpression_Text, chkActive.Checked);

                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
