/*
 * Shows a modal confirmation for removing an installed extension named in the query string, and on
 * the Delete post-back removes that extension's file from disk. The lookup, the file deletion and
 * ExtensionsManager.Reload all run inside the button callback. The modal then closes whether or
 * not a match was found. ExtensionDetailsPage opens this page through BuildUrl.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(ProGetSecuredTask.Inheritable)]
    [ModalPage(MinimumWidth = 500, MinimumHeight = 250)]
    [CanonicalUrl("/administration/extensions/delete")]
    internal sealed class DeleteExtensionPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public string? ExtensionName { get; set; }

        public static string BuildUrl(string? extensionName) => HttpArgumentProvider.BuildUrl<DeleteExtensionPage>(Arg(nameof(ExtensionName), extensionName));

        protected override void CreateChildControls()
        {
            // A missing ExtensionName concatenates as empty, giving "Delete  Extension".
            this.Title = "Delete " + this.ExtensionName + " Extension";

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting an extension may break functionality; in addition, this will restart the site, causing a brief outage of the system.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Extension", () =>
                    {
                        // The name is matched ignoring case, so "MyExt" finds "myext"; a null
                        // ExtensionName matches nothing, and the callback only closes the modal.
                        var ext = ExtensionsManager.GetExtensions().FirstOrDefault(e => e.Name.Equals(this.ExtensionName, StringComparison.OrdinalIgnoreCase));
                        if(ext != null)
                        {
                            File.Delete(ext.Path);
                            // Reload runs only when a match was found, and only after its file has
                            // been deleted.
                            ExtensionsManager.Reload();
                        }

                        this.CloseModalWindow();
                    }) { Classes = { "button", "solid", "red" } },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
