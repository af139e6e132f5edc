/*
 * Lets an admin edit the stored tasks and permissions as JSON and submit them as a background
 * import. The editor starts with the current data. On Import, the text is deserialized and
 * validated; any failure is shown in the error box and nothing else happens. Valid input is
 * written back out as bytes and wrapped, together with the mirror and dry-run options, in an
 * execution that is saved to the database. The execution dispatcher is then signalled, and the
 * modal redirects to that execution's progress page, so the import runs outside this request.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;
using static Privobex.PrivobexLib;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions.Security;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [ModalPage]
    [PageTitle("Import Tasks and Permissions")]
    [CanonicalUrl("/administration/security/privileges/import")]
    [SecuredTaskRequired(ProGetSecuredTask.AccessAdminPages)]
    internal sealed class ImportPrivilegesPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ImportPrivilegesPage>();
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Mirror defaults to off and dry-run to on, so an import submitted with untouched
            // options only logs its changes.
            var chkMirror = new AhCheckboxInput { LabelText = "Delete missing permissions", Checked = false };
            var chkDryRun = new AhCheckboxInput { LabelText = "Dry-run mode (log only; do not save changes)", Checked = true };
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var ctlSuccess = new InfoBox(InfoBoxType.Success) { Visible = false };

            // The editor is prefilled with the same JSON shape the export page shows, so edits
            // start from what is already stored.
            var roleTasks = await DB.Security_GetRoleTasksAsync(null);
            var txtPrivileges = new SimpleCodeEditor
            {
                Text = new AllPrivilegesJsonModel(
                    roleTasks,
                    await DB.Security_GetPrivilegesAsync(null)
                ).ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = CssUnit.Pixels(400),
                DarkMode = UserConfig.DarkMode,
                ShowLineNumbers = true,
            };

            this.MainContent.Add(
                [
                    ctlError,
                    ctlSuccess,
                    new SlimFormField((LiteralHtml)"Options:", new Div(chkDryRun), new Div(chkMirror)),
                    txtPrivileges,
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Import",
                            async () =>
                            {
                                byte[] json;
                                using (var textReader = new StringReader(txtPrivileges.Text))
                                using (var jsonReader = new JsonTextReader(textReader))
                                {
                                    AllPrivilegesJsonModel model;
                                    try
                                    {
                                        // Deserialize returns null for empty text, so a blank
                                        // editor makes ValidateForImport throw. That case lands in
                                        // the catch below along with parse and validation errors.
                                        model = new JsonSerializer().Deserialize<AllPrivilegesJsonModel>(jsonReader);
                                        model.ValidateForImport();
                                    }
                                    catch (Exception ex)
                                    {
                                        ctlError.Visible = true;
                                        ctlError.Add(new LiteralHtml($"Validation failed: {ex.Message}", true));
                                        // Returning here creates no execution and leaves the modal
                                        // open showing the error message.
                                        return;
                                    }

                                    using (var buffer = new MemoryStream())
                                    {
                                        // The writer keeps the buffer open and is disposed before
                                        // ToArray, so its buffered text is flushed into the bytes
                                        // taken next.
                                        using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                                            model.Write(writer, false);
                                        json = buffer.ToArray();
                                    }
                                }

                                // The execution carries the re-serialized JSON and both checkbox
                                // values. It is persisted as XML with the execution record below
                                // rather than run in this request.
                                var execution = new ImportPrivilegesExecution
                                {
                                    PrivilegesJson = json,
                                    Mirror = chkMirror.Checked,
                                    DryRun = chkDryRun.Checked
                                };
                                // The returned id identifies the new execution record and is used
                                // below to open its progress page.
                                int execId = (await DB.Executions_CreateExecutionAsync(DateTime.UtcNow, "O", null, "Import Tasks And Permissions", Persistence.SerializeToPersistedObjectXml(execution))).Value;
                                // The dispatcher is signalled only after the record is saved, so
                                // the new execution already exists when the dispatcher runs.
                                ProGetServiceMessenger.RunExecuter("Execution Dispatcher");
                                // Closes the modal by sending the user to this execution's
                                // progress page instead of back to the parent page.
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId));
                            }
                        ),
                        new CloseModalButtonLink()
                    )
                ]
            );
        }
    }
}
