/*
 * Shows a modal picker listing the user directory extension types, leaving out the built-in
 * directory, with OpenLDAP-named types first. Each entry links to the create-or-edit page for its
 * type, and Cancel closes the modal.
 */
using System.Linq;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;

[ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
[PageTitle("Create New User Directory")]
[CanonicalUrl("/administration/security/create-new-directory")]
[SecuredTaskRequired(ProGetSecuredTask.ManageUserDirectories)]
internal sealed class SelectNewUserDirectoryTypePage : ProGetSimplePage
{
    /// <summary>
    /// Takes no arguments, so the URL depends only on the page type.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectNewUserDirectoryTypePage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new PickList(
                ExtensionsManager.GetComponentsByBaseClass<Privobex.Extensibility.UserDirectories.UserDirectory>()
                    .Where(e => e.ComponentType != typeof(Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory))
                    .OrderByDescending(e => e.Name.Contains("OpenLDAP", System.StringComparison.OrdinalIgnoreCase) ? 1000 : 1)
                    .ThenByDescending(e => e.Name)
                    .Select(
                        e => new PickListItem(
                            CreateOrEditUserDirectoryPage.BuildUrl(e.ComponentType),
                            e.Name,
                            e.Description
                        )
                    )
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink("Cancel")
            )
        );
    }
}
