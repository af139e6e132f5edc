/*
 * Shows every role task and privilege as read-only JSON in a modal and offers the same data as a
 * downloadable file. The page body and the download each query the database on their own. The file
 * therefore holds the data as it stands when Download is clicked, not when the page was opened.
 * The download is a static Ajax method reached through its own URL rather than through page
 * rendering, which is why it carries its own access check.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.ExecutionEngine.Executer;
using static Privobex.PrivobexLib;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges
{
    [ModalPage]
    [PageTitle("Export Privileges and Restrictions")]
    [CanonicalUrl("/administration/security/privileges/export")]
    [SecuredTaskRequired(ProGetSecuredTask.AccessAdminPages)]
    internal sealed class ExportPrivilegesPage : ProGetSimplePage
    {
        public static string BuildUrl(int? userDirectoryId = null)
        {
            return HttpArgumentProvider.BuildUrl<ExportPrivilegesPage>();
        }

        /// <summary>
        /// Both lookups pass null, the same arguments the download uses, so the displayed JSON and
        /// the file are built from the same queries.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            this.MainContent.Add(
                new SimpleCodeEditor
                {
                    Text = new AllPrivilegesJsonModel(
                        await DB.Security_GetRoleTasksAsync(null),
                        await DB.Security_GetPrivilegesAsync(null)
                    ).ToString(),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = CssUnit.Pixels(400),
                    ReadOnly = true,
                    DarkMode = UserConfig.DarkMode,
                    ShowLineNumbers = true,
                },
                new ActionButtonContainer(
                    new ButtonLink(Ajax.GetUrl(DownloadPrivilegesAsync), "Download"),
                    new CloseModalButtonLink()
                )
            );
        }

        [AjaxMethod, SecuredTaskRequired(ProGetSecuredTask.AccessAdminPages)]
        private static async Task DownloadPrivilegesAsync(AhHttpContext context)
        {
            using (var buffer = new MemoryStream())
            {
                // The final true leaves the MemoryStream open when the writer is disposed.
                // Disposing the writer at the end of this block flushes its buffered text into the
                // stream before the stream is rewound; the 16 is only the writer's buffer size.
                using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                {
                    new AllPrivilegesJsonModel(
                        await DB.Security_GetRoleTasksAsync(null),
                        await DB.Security_GetPrivilegesAsync(null)
                    ).Write(writer, true);
                }

                // Writing left the position at the end of the data, so it is reset so the
                // transmitted content starts at the first written byte.
                buffer.Position = 0;

                // The buffer is sent as ProGetRoles.json with a JSON content type, and it is
                // disposed only after the transmit completes.
                await context.Response.TransmitStreamAsync(buffer, "ProGetRoles.json", "application/json");
            }
        }
    }
}
