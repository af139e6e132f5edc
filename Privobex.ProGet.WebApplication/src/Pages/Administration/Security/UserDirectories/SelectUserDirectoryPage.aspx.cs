/*
 * Shows a modal for picking which user directory to switch to. It lists every stored directory
 * except the one in use, dropping entries that cannot be instantiated and any ExternalDirectory.
 * The number that remain decides the outcome. With none, the modal closes onto the management
 * page. With one, the browser goes straight to the change page for it. With more, a pick list is
 * shown in which each item links to that change page.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [CanonicalUrl("/administration/security/select-directory")]
    [ModalPage]
    [PageTitle("Change User Directory")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class SelectUserDirectoryPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectUserDirectoryPage>();

        protected override void CreateChildControls()
        {
            // Each stored entry is paired with its instantiated directory. Entries where
            // TryCreateUserDirectory yields null, and ExternalDirectory instances, are filtered
            // out. For example, stored directories A (current), B and C (external) leave a list
            // holding only B.
            var userDirs = DB.UserDirectories_GetDirectories()
                .Where(info => info.UserDirectory_Id != ProGetConfig.Web.UserDirectoryId)
                .Select(info => new { info, instance = Factory.TryCreateUserDirectory(info) })
                .Where(a => a.instance != null)
                .Where(a => !(a.instance is Extensions.UserDirectories.ExternalDirectory))
                .Select(a => new { a.info, a.instance })
                .ToList();

            // With no candidate there is nothing to choose, so the modal is closed with the
            // management page URL.
            if (userDirs.Count == 0)
            {
                this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
            }
            else if (userDirs.Count == 1)
            {
                // With exactly one candidate the picker is skipped; Single cannot throw here
                // because the count was just checked to be one.
                this.RedirectAndCompleteRequest(ChangeUserDirectoryPage.BuildUrl(userDirs.Single().info.UserDirectory_Id));
            }
            else
            {
                // Each item carries the change-page URL for that directory, its name and its
                // description text.
                var otherItems = from d in userDirs
                                 select new PickListItem(ChangeUserDirectoryPage.BuildUrl(d.info.UserDirectory_Id), d.info.UserDirectory_Name, d.instance.GetDescription().ToString());

                // The directory list is read again to find the entry matching the configured id,
                // because the filtered list excludes the current directory and so cannot supply
                // its name.
                var currentDir = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == ProGetConfig.Web.UserDirectoryId);

                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Info, new P("ProGet is currently using the " + currentDir.UserDirectory_Name + " user directory.")),
                    new PickList(otherItems),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Class = "button solid grey", Target = "_top" }),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
