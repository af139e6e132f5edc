/*
 * Lets an administrator edit the built-in directory's users, user-group links and groups as JSON
 * and queue them for import as a background execution. The editor is prefilled with the current
 * data from the database, so an unchanged submit describes the existing state. On Import the text
 * is parsed into the same model and validated, then written back out as UTF-8 bytes. Those bytes
 * are stored in an execution record with the mirror and dry-run flags. The service is then
 * signalled to run its dispatcher, and the modal moves to the execution progress page.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions.Security;
using Privobex.ProGet.Security;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.WebApplication.Pages.Executions;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [ModalPage]
    [PageTitle("Import Users And Groups")]
    [CanonicalUrl("/administration/security/users/import")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class ImportUsersAndGroupsPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportUsersAndGroupsPage>();

        protected override async Task CreateChildControlsAsync()
        {
            // Defaults avoid destructive imports: deletion of missing entries is off and dry-run
            // is on, so a first click only logs.
            var chkMirror = new AhCheckboxInput { LabelText = "Delete missing users and groups", Checked = false };
            var chkDryRun = new AhCheckboxInput { LabelText = "Dry-run mode (log only; do not save changes)", Checked = true };

            // Serializing the current users and groups gives the editor a complete document in the
            // shape that Import reads back.
            var txtUsers = new SimpleCodeEditor
            {
                Text = new AllUsersJsonModel(await DB.Users_GetUsersAsync(), await DB.Users_GetUserGroupsAsync(), await DB.Users_GetGroupsAsync()).ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = UserConfig.DarkMode,
                ShowLineNumbers = true
            };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var info = new InfoBox(InfoBoxType.Success) { Visible = false };

            AhControls.Add(this.MainContent,
                new InfoBox(InfoBoxType.Information, "This only includes users and groups for the Built-In user directory."),
                ctlError,
                info,
                new SlimFormField("Options:", new SimpleHtml.Div(chkDryRun), new SimpleHtml.Div(chkMirror)),
                txtUsers,
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink("Import", async delegate
                    {
                        byte[] data;

                        using (var reader = new System.IO.StringReader(txtUsers.Text))
                        using (var jsonReader = new Newtonsoft.Json.JsonTextReader(reader))
                        {
                            AllUsersJsonModel ed;
                            // Any exception from parsing or validation is shown in the error box
                            // and stops the import before anything is queued.
                            try
                            {
                                ed = new Newtonsoft.Json.JsonSerializer().Deserialize<AllUsersJsonModel>(jsonReader)!;
                                ed.ValidateForImport();
                            }
                            catch (Exception ex)
                            {
                                ctlError.Visible = true;
                                ctlError.Controls.Add(new LiteralHtml("Validation failed: " + ex.Message, true));
                                return;
                            }

                            // The writer is created with leaveOpen set to true, so disposing it
                            // flushes the text into the stream without closing it, and ToArray can
                            // then read the bytes.
                            using var ms = new System.IO.MemoryStream();
                            using (var writer = new System.IO.StreamWriter(ms, PrivobexLib.UTF8Encoding, 16, true))
                                ed.Write(writer);

                            data = ms.ToArray();
                        }
                        
                        // The execution carries the re-serialized JSON bytes plus the two checkbox
                        // values; the import itself runs later, outside this request.
                        var execution = new ImportUsersAndGroupsExecution
                        {
                            UsersJson = data,
                            Mirror = chkMirror.Checked,
                            DryRun = chkDryRun.Checked
                        };

                        // The execution is stamped with the current UTC time and its settings are
                        // stored as persisted-object XML; the returned id is needed for the
                        // progress page.
                        int id = (await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Import Users And Groups", execution.SerializeToPersistedObjectXml()))!.Value;

                        // Asks the service to run the execution dispatcher so the queued execution
                        // starts.
                        ProGetServiceMessenger.RunExecuter("Execution Dispatcher");
                        CloseModalWindow(ExecutionInProgressPage.BuildUrl(id));
                    }),
                    new ButtonLinks.CloseModalButtonLink()
                ));
        }
    }
}
