/*
 * Shows the Built-In directory's users, user-group links and groups as read-only JSON in a modal,
 * and offers the same JSON as a file download. Both the page and the download build the JSON from
 * the same three database queries, passing a flag that leaves out password bytes. The page gets
 * that flag from its query string. The download method is static, so it reads the flag from its
 * own request's query string, which the page writes into the Download link.
 */
using System.IO;
using System.Text;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;

[ModalPage]
[PageTitle("Export Users And Groups")]
[CanonicalUrl("/administration/security/users/export")]
[SecuredTaskRequired(ProGetSecuredTask.SecurityManager)]
internal sealed class ExportUsersAndGroupsPage : ProGetSimplePage
{
    /// <summary>
    /// Optional query argument that defaults to false when absent, so password bytes are shown
    /// unless the URL asks to hide them.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool HidePasswordBytes { get; set; }

    public static string BuildUrl(bool hidePassword = false) => HttpArgumentProvider.BuildUrl<ExportUsersAndGroupsPage>(Arg("HidePasswordBytes", hidePassword));

    protected override async Task CreateChildControlsAsync()
    {
        var listedWarning = new InfoBox(InfoBoxType.Information, "This only includes users and groups for the Built-In user directory.");
        var jsonView = new SimpleCodeEditor
        {
            Text = new AllUsersJsonModel(
                await DB.Users_GetUsersAsync(),
                await DB.Users_GetUserGroupsAsync(),
                await DB.Users_GetGroupsAsync(),
                this.HidePasswordBytes
            ).ToString(),
            Mode = "json",
            Width = CssUnit.Percentage(100),
            Height = 400,
            ReadOnly = true,
            DarkMode = UserConfig.DarkMode,
            ShowLineNumbers = true
        };

        // The toggle button links back to this page with the flag inverted: when bytes are shown
        // (false), it links with true and reads "Hide Password Bytes". The Download link passes
        // the current flag on so the file matches what is on screen.
        AhControls.Add(
            this.MainContent,
            listedWarning,
            jsonView,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BuildUrl(!this.HidePasswordBytes), (this.HidePasswordBytes ? "Show" : "Hide") + " Password Bytes") { Color = ButtonColor.Gray, Solid = false }),
                new ButtonLink(Ajax.GetUrl(DownloadUsersAndGroupsAsync) + $"?HidePasswordBytes={this.HidePasswordBytes}", "Download"),
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.SecurityManager)]
    private static async Task DownloadUsersAndGroupsAsync(AhHttpContext context)
    {
        // The whole JSON document is written to memory first so that it can be sent as a single
        // named stream.
        using (var buffer = new MemoryStream())
        {
            // The leaveOpen option lets disposing the writer flush its text into the buffer
            // without closing the buffer, which is still needed for sending.
            using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, leaveOpen: true))
            {
                // A missing or unparseable HidePasswordBytes value parses as false, so the
                // download then includes password bytes.
                new AllUsersJsonModel(
                    await DB.Users_GetUsersAsync(),
                    await DB.Users_GetUserGroupsAsync(),
                    await DB.Users_GetGroupsAsync(),
                    bool.TryParse(context?.Request?.QueryString?["HidePasswordBytes"], out var value) && value
                ).Write(writer, true);
            }

            // Writing left the position at the end, so it is rewound or nothing would be sent.
            buffer.Position = 0;
            await context.Response.TransmitStreamAsync(buffer, "ProGetUsersAndGroups.json", "application/json");
        }
    }
}
