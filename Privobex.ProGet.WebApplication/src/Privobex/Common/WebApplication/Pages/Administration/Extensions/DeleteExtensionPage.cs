/*
 * Modal confirmation page that deletes one installed extension's file and then asks the hosting
 * environment to shut down the application domain, which restarts the site. The extension name
 * arrives in the query string, where BuildUrl puts it. The button callback looks that name up
 * again at postback time, before anything is deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Privobex.ProGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(SecuredTask.ManageServerSettings)]
    [CanonicalUrl("/administration/extensions/delete")]
    [ModalPage(MinimumWidth = 500, MinimumHeight = 250)]
    internal sealed class DeleteExtensionPage : SharedSimplePage
    {
        /// <summary>
        /// Bound from the query string under this property's name, which is the same key BuildUrl
        /// writes.
        /// </summary>
        [QueryStringArgument]
        public string ExtensionName { get; set; }

        public static string BuildUrl(string extensionName)
        {
            return HttpArgumentProvider.BuildUrl<DeleteExtensionPage>(SimplePageBase.Arg(nameof(ExtensionName), extensionName));
        }

        protected override void CreateChildControls()
        {
            this.Title = $"Delete {this.ExtensionName} Extension";

            var deleteButton = new PostBackButtonLink("Delete Extension", () =>
            {
                // The name is matched case-insensitively against GetExtensions. A name with no
                // match skips the delete, but the shutdown below still runs.
                var extension = GetExtensions().FirstOrDefault(e => e.Name.Equals(this.ExtensionName, StringComparison.OrdinalIgnoreCase));
                if (extension != null)
                    File.Delete(extension.Path);

                // restart AppDomain
                HostingEnvironment.InitiateShutdown();

                // The modal is closed with the overview URL, so the user ends up back on the
                // extensions list.
                this.CloseModalWindow(ExtensionsOverviewPage.BuildUrl());
            })
            {
                Classes = { "button", "solid", "red" }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting an extension may break functionality; in addition, this will restart the site, causing a brief outage of the system.")
                ),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
