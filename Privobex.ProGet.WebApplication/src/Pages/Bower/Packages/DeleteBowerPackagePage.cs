/*
 * Modal confirmation page that deletes one Bower package, named by the PackageName query argument,
 * from the feed named by FeedId. Nothing is removed while the page renders. Only the confirm
 * button's postback calls BowerPackages_DeletePackage and then closes the modal. It requires the
 * ManageFeedPackages task, scoped to the feed.
 */
using System.Web;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 250)]
[CanonicalUrl("/bower-packages/delete-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
internal sealed class DeleteBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId, string packageName) => HttpArgumentProvider.BuildUrl<DeleteBowerPackagePage>(Arg("FeedId", feedId), Arg("PackageName", packageName));

    protected override void CreateChildControls()
    {
        // The title and the button text both include the package name, so the user sees which
        // package will be removed.
        this.Title = "Delete " + this.PackageName;

        var b = new PostBackButtonLink(
            "Yes, Delete " + this.PackageName,
            () =>
            {
                // This runs only on confirm; the close link dismisses the modal without any
                // database call.
                DB.BowerPackages_DeletePackage(this.FeedId, this.PackageName);
                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P("Are you sure you want to delete the ", new B(this.PackageName), " package? This cannot be undone.")
            ),
            new ActionButtonContainer(
                b,
                new CloseModalButtonLink()
            )
        );
    }
}
