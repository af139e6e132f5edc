/*
 * Renders a modal that offers two ways to add a package to a CRAN feed: a browser upload page and
 * a page that shows an R command. The feed id comes from the query string and is passed unchanged
 * to each target page's URL builder, so both choices stay scoped to the same feed. The page reads
 * nothing from the feed itself and requires only the publish-packages permission.
 */
using System.Runtime.CompilerServices;
using System.Web;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages;

[PageTitle("Add CRAN Package")]
[CanonicalUrl("/cran-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.PublishPackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddCranPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; init; }

    /// <summary>
    /// Exposes the required query-string id through the feed-scoping interface; because it is a
    /// plain int, this value is never null here.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddCranPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.AhAdd(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadCranPackagePage.BuildUrl(this.FeedId), "Upload CRAN Package", "Uploads a CRAN package using your browser."),
                new PickListItem(PushViaRPage.BuildUrl(this.FeedId), "Push via R", "Uploads a CRAN package using an R script.")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
