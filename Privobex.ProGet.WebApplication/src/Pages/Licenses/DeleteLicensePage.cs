/*
 * Shows a confirmation modal for one license, looked up by the id in the query string. The
 * license's code and title appear in a warning. Its delete button clears the license cache,
 * deletes the license and closes the modal.
 */
using Privobex.ProGet.Licenses;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Delete License"), CanonicalUrl("/licenses/delete"), ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
[SecuredTaskRequired(FeedSecuredTasks.ManageFeeds)]
internal sealed class DeleteLicensePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int LicenseId { get; set; }

    public static string BuildUrl(int licenseId) => HttpArgumentProvider.BuildUrl<DeleteLicensePage>(Arg("LicenseId", licenseId));

    protected override void CreateChildControls()
    {
        // Reads the license list from the database, not the cache; if the id is unknown the page
        // returns with no content and no delete button.
        var license = Licenses_GetLicenses().Licenses_Extended.FirstOrDefault(l => l.License_Id == this.LicenseId);
        if (license == null)
            return;

        // The title "Delete " plus the code also serves as the label of the delete button.
        this.Title = "Delete " + license.External_Id;

        var btnDelete = new PostBackButtonLink(
            this.Title,
            () =>
            {
                LicenseMan.InvalidateCache();
                Licenses_DeleteLicense(this.LicenseId);
                this.CloseModalWindow();
            }
        );

        AhControls.Add(
            this.MainContent,
            InfoBox.Warning(
                new P($"Delete the {license.External_Id}: {license.Title_Text} license?"),
                new P("This will also delete all rules which reference this license.")
            ),
            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            )
        );
    }
}
