/*
 * Modal page that shows how to upload a package to one feed with the pgutil command. It looks the
 * feed up in the feed cache, resolves it to a package feed, and uses the package type name in the
 * title and text. The sample command fills in the feed name and the feed type's first file
 * extension. A missing feed, or one that is not a package feed, raises HttpArgumentException
 * against the FeedId argument.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

/// <summary>
/// Provides instructions to the user on uploading a package using pgutil.
/// </summary>
[PageTitle("Upload a Package Using pgutil")]
[CanonicalUrl("/packages/upload-pgutil")]
[ModalPage(Width = 640, Height = 320)]
[SecuredTaskRequired(ProGetSecuredTask.Packages_Upload)]
internal sealed class UploadPackageUsingPgutilPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPackageUsingPgutilPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = FeedCache.GetFeed(this.FeedId) ?? throw new HttpArgumentException(nameof(FeedId), "Feed not found");
        // A feed that exists but is not a package feed is rejected here as well.
        var iFeed = Privobex.ProGet.Feeds.Feed.GetFeed(feed) as IPackageFeed ?? throw new HttpArgumentException("FeedId", "Feed is not IStandardCanonicalPackageFeed");
        this.Title = "Upload a " + iFeed.TypeInfo.PackageTypeName + " Using pgutil";

        this.MainContent.Add(
            new SimpleHtml.P($"A {feed.FeedType_Name} {iFeed.TypeInfo.PackageTypeName.ToLower()} can be uploaded to the ", new SimpleHtml.B(feed.Feed_Name), " feed using the \"", new Element("code", "packages upload"), "\" command in ", PrivobexDocsLink.pgutil("pgutil"), "."),
            new SimpleHtml.Div(new SimpleHtml.Pre(new Element("code", "pgutil packages upload --feed="+feed.Feed_Name+" --input-file=path/to/«package-name»-«package-version»" + (iFeed.PackageFileExtensions?.FirstOrDefault() ?? string.Empty)))) { Class = "instruction" },
            new SimpleHtml.P("For more information, see the ", PrivobexDocsLink.pgutilPackageUpload("pgutil Upload Package"), " and the ", ((Privobex.ProGet.Feeds.Feed)iFeed).DocsUrl(), " documentation."),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
