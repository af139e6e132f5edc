/*
 * Provides a modal page that shows the built-in directory's users, groups and memberships as
 * read-only JSON, and offers them as a download. Both the displayed text and the download come
 * from AllUsersJsonModel, built from the same three asynchronous database queries. The
 * HidePasswordBytes flag is passed to the model. A button reloads the page with the flag inverted,
 * and the download link carries the flag as a query value. The download method writes the model
 * into a memory stream and transmits it as a JSON file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [PageTitle("Export Users And Groups")]
    [CanonicalUrl("/administration/security/users/export")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsersAndGroups)]
    [ModalPage]
    internal sealed class ExportUsersAndGroupsPage : ProGetSimplePage
    {
        /// <summary>
        /// Optional, so it is false when the query string leaves it out.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool HidePasswordBytes { get; set; }

        /// <summary>
        /// The three queries are awaited one after another before the model is built.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            // The toggle button links back here with the flag inverted, and the Download URL
            // appends the flag itself, because the Ajax method reads it from its own query string.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    "This only includes users and groups for the Built-In user directory."
                ),

                new SimpleCodeEditor
                {
                    Text = new AllUsersJsonModel(
                        users: await DB.Users_GetUsersAsync(),
                        userGroups: await DB.Users_GetUserGroupsAsync(),
                        groups: await DB.Users_GetGroupsAsync(),
                        hidePasswordBytes: this.HidePasswordBytes
                    ).ToString(),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 400,
                    ReadOnly = true,
                    DarkMode = UserConfig.DarkMode,
                    ShowLineNumbers = true
                },

                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(
                            BuildUrl(!this.HidePasswordBytes),
                            (this.HidePasswordBytes ? "Show" : "Hide") + " Password Bytes"
                        )
                        {
                            Color = ButtonColor.Blue,
                            Solid = false
                        }
                    ),
                    new ButtonLink(
                        Ajax.GetUrl(DownloadUsersAndGroupsAsync) + $"?HidePasswordBytes={this.HidePasswordBytes}",
                        "Download"
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        public static string BuildUrl(bool hidePassword = false)
        {
            return HttpArgumentProvider.BuildUrl<ExportUsersAndGroupsPage>(
                Arg(nameof(HidePasswordBytes), hidePassword)
            );
        }

        /// <summary>
        /// Called through its own Ajax URL, so it carries the same secured-task requirement as the
        /// page.
        /// </summary>
        [AjaxMethod, SecuredTaskRequired(ProGetSecuredTask.ManageUsersAndGroups)]
        private static async Task DownloadUsersAndGroupsAsync(AhHttpContext context)
        {
            using var buffer = new MemoryStream();
            // leaveOpen keeps the buffer usable after the writer is disposed, and disposing the
            // writer before rewinding flushes all text into the buffer.
            using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true))
            {
                // A missing or unparseable flag falls back to false; bool.ToString gives "True" or
                // "False", which TryParse accepts.
                new AllUsersJsonModel(
                    users: await DB.Users_GetUsersAsync(),
                    userGroups: await DB.Users_GetUserGroupsAsync(),
                    groups: await DB.Users_GetGroupsAsync(),
                    hidePasswordBytes: bool.TryParse(context?.Request?.QueryString?["HidePasswordBytes"], out var b) ? b : false
                ).Write(writer);
            }

            // Rewound so transmission starts from the first byte written.
            buffer.Position = 0;
            await context.Response.TransmitStreamAsync(buffer, "ProGetUsersAndGroups.json", "application/json");
        }
    }
}
