/*
 * Lets an administrator edit the Built-In directory's users and groups as JSON and queue an import
 * of them. The editor opens with the current export, password bytes included, so unchanged entries
 * round-trip. On Import, the text is deserialized and validated, and any failure is shown in the
 * error box and stops the import. Valid input is written back out as UTF-8 bytes and stored, with
 * the mirror and dry-run choices, in a new execution record. The execution dispatcher is then
 * signalled and the modal moves to that execution's progress page.
 */
using System.IO;
using System.Text;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions.Security;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;

[ModalPage]
[PageTitle("Import Users And Groups")]
[CanonicalUrl("/administration/security/users/import")]
[SecuredTaskRequired(ProGetSecuredTask.SecurityManager)]
internal sealed class ImportUsersAndGroupsPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportUsersAndGroupsPage>();

    protected override async Task CreateChildControlsAsync()
    {
        var chkMirror = new AhCheckboxInput
        {
            LabelText = "Delete missing users and groups",
            Checked = false
        };
        // Dry-run starts checked, so an import only logs its changes unless the user unchecks it.
        var chkDryRun = new AhCheckboxInput
        {
            LabelText = "Dry-run mode (log only; do not save changes)",
            Checked = true
        };

        var listedWarning = new InfoBox(InfoBoxType.Information, "This only includes users and groups for the Built-In user directory.");
        // Passing false keeps the password bytes in the starting JSON, so re-importing the text
        // as-is keeps existing passwords.
        var txtUsers = new SimpleCodeEditor
        {
            Text = new AllUsersJsonModel(
                await DB.Users_GetUsersAsync(),
                await DB.Users_GetUserGroupsAsync(),
                await DB.Users_GetGroupsAsync(),
                false
            ).ToString(),
            Mode = "json",
            Width = CssUnit.Percentage(100),
            Height = 400,
            DarkMode = UserConfig.DarkMode,
            ShowLineNumbers = true
        };

        // Both boxes stay hidden until an import attempt fills one of them.
        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
        var importResult = new InfoBox(InfoBoxType.Success) { Visible = false };

        AhControls.Add(
            this.MainContent,
            listedWarning,
            ctlError,
            importResult,
            new SlimFormField(
                "Options:",
                new Div(chkDryRun),
                new Div(chkMirror)
            ),
            txtUsers,
            new ActionButtonContainer(
                new PostBackButtonLink("Import", async () =>
                {
                    // This is assigned only after validation passes, because every failure path
                    // returns first.
                    byte[] usersJson;

                    using (var reader = new StringReader(txtUsers.Text))
                    using (var jsonReader = new JsonTextReader(reader))
                    {
                        AllUsersJsonModel result;
                        try
                        {
                            // Malformed JSON, a failed deserialization and a validation error all
                            // land in the catch below.
                            result = new JsonSerializer().Deserialize<AllUsersJsonModel>(jsonReader);
                            result.ValidateForImport();
                        }
                        catch (Exception ex)
                        {
                            ctlError.Visible = true;
                            ctlError.Controls.Add(new LiteralHtml("Validation failed: " + ex.Message, true));
                            // Returning here means no execution is created for invalid input.
                            return;
                        }

                        using (var buffer = new MemoryStream())
                        {
                            using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, leaveOpen: true))
                            {
                                // The stored bytes come from the parsed model, not the raw editor
                                // text, so only content the model kept is imported.
                                result.Write(writer, false);
                            }

                            // ToArray copies the whole buffer whatever the current position, so no
                            // rewind is needed here.
                            usersJson = buffer.ToArray();
                        }
                    }

                    // The properties are serialized into the execution record, so the later run
                    // gets the JSON and options from the database, not from this page.
                    var executionProperties = new ImportUsersAndGroupsExecution()
                    {
                        UsersJson = usersJson,
                        Mirror = chkMirror.Checked,
                        DryRun = chkDryRun.Checked,
                    };

                    int executionId = (int) await DB.Executions_CreateExecutionAsync(
                        DateTime.UtcNow,
                        "O",
                        null,
                        "Import Users And Groups",
                        Persistence.SerializeToPersistedObjectXml(executionProperties)
                        );

                    // The dispatcher is signalled only after the record exists, so the new
                    // execution is there to pick up.
                    ProGetServiceMessenger.RunExecuter("Execution Dispatch", null);
                    // The returned id lets the progress page show this particular import.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
