/*
 * Shows a modal menu that lets a user with feed-management rights choose how to add a package to a
 * Bower feed. The page reads the feed id from the query string and passes it unchanged into the
 * URL builder of each target page. Apart from the pick list it adds only a close button, so all
 * package work happens on the page the user picks.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[PageTitle("Add Bower Package")]
[CanonicalUrl("/packages/add-bower-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Required query-string value. Every pick-list link carries it forward so the chosen page acts
    /// on the same feed.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds this page's URL with the feed id as its only argument.
    /// </summary>
    public static string BuildUrl(int feedId) => BuildUrl<AddBowerPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        AhControls.Add(
            this.MainContent,
            new SimpleHtml.P("Select how you'd like to add a package to the local repository."),
            new PickList(
            [
                new PickListItem(
                    CreateOrEditBowerPackagePage.BuildUrl(this.FeedId),
                    "Create Package",
                    "Specify a package name and repository URL directory in your browser."
                ),
                new PickListItem(
                    RegisterPackageViaBowerPage.BuildUrl(this.FeedId),
                    "Register via Bower (command line)",
                    ""
                ),
                new PickListItem(
                    PullBowerPackagePage.BuildUrl(this.FeedId),
                    "Pull from External Registry",
                    "Pulls a package from another Bower registry (such as bower.io)."
                )
            ]),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
