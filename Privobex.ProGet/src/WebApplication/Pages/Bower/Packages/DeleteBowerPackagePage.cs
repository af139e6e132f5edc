/*
 * Asks for confirmation and then deletes one named Bower package from a feed. Both the feed id and
 * the package name are required query-string values. The name appears in the title, the button
 * text and the warning. The Yes button's postback handler passes both values to the database
 * delete and then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 250)]
[CanonicalUrl("/bower-packages/delete-package")]
[SecuredTaskRequired(ProGetSecuredTask.DeletePackage)]
internal sealed class DeleteBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string packageName) => BuildUrl<DeleteBowerPackagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), packageName));

    protected override void CreateChildControls()
    {
        this.Title = "Delete " + this.PackageName;

        var b = new PostBackButtonLink(
            "Yes, Delete " + this.PackageName,
            () =>
            {
                // Runs only on postback of the confirm button; leaving through the close link does
                // not reach this delete.
                DB.BowerPackages_DeletePackage(this.FeedId, this.PackageName);
                this.CloseModalWindow(true);
            }
        );

        AhControls.Add(
            this.MainContent,
            new InfoBox(
                InfoBoxType.Warning,
                new SimpleHtml.P("Are you sure you want to delete the ", new SimpleHtml.B(this.PackageName), " package? This cannot be undone.")
            ),
            new ActionButtonContainer(b, new CloseModalButtonLink())
        );
    }
}
