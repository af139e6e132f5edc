/*
 * Resolves a package URL (purl) from the query string to a package page. A purl that parses is
 * checked against every feed whose type maps to the purl's package type and in which the user may
 * list packages. The first feed that holds that name and version gets a redirect to its package
 * overview. If parsing fails or no feed holds the package, the normal render runs, and
 * CreateChildControls shows a 404 "not found" box or a 400 "invalid purl" box.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PageTitle("View Package")]
[CanonicalUrl("/packages/from-purl")]
internal sealed class BrowsePurlPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public string? PUrl { get; set; }

    public static string BuildUrl(string purl) => HttpArgumentProvider.BuildUrl<BrowsePurlPage>(
        Arg(nameof(PUrl), purl)
    );

    public override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // The purl is parsed again in CreateChildControls, which uses the result to choose between
        // the 404 and 400 responses.
        if (Privobex.ProGet.PUrl.TryParse(this.PUrl, out var purl))
        {
            var feeds = await DB.Feeds_GetFeedsAsync();
            // Both filters are lazy, so the type and permission checks run per feed during the
            // foreach and stop at the first feed that holds the package.
            var compatibleFeeds = feeds
                .Where(f => FeedTypes.ToPUrlPackageType(f.FeedType_Name) == purl.PackageType)
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ListPackages, f.Feed_Id));

            foreach (var feedInfo in compatibleFeeds)
            {
                // The using declaration disposes each feed at the end of its iteration, and also
                // when the redirect returns early.
                using var feed = Feed.GetFeed(feedInfo);
                // A non-package feed is skipped, and feeds after it are still searched.
                if (feed is not IPackageFeed packageFeed)
                    continue;

                var versionId = PackageVersionId.FromPUrl(purl);
                var package = packageFeed.GetPackagesAsync(versionId.Name, versionId.Version, false);

                // Only whether a package exists matters, so the first result is enough.
                var actualPackage = await package.FirstOrDefaultAsync();
                if (actualPackage != null)
                {
                    context.Response.Redirect(PackageOverviewPage.BuildUrl(feed.FeedId, versionId));
                    return;
                }
            }
        }

        // Reached when the purl is invalid or no feed matched. The base render builds the page,
        // including CreateChildControls.
        await base.ProcessRequestAsync(context);
    }

    protected override void CreateChildControls()
    {
        if (Privobex.ProGet.PUrl.TryParse(this.PUrl, out var purl))
        {
            this.Context.Response.StatusCode = 404;
            this.MainContent.Add(
                new ContentContainer(
                    InfoBox.Error(
                        new H2("Package Not Found"),
                        new P(purl.GroupAndName + " " + purl.PackageVersion + " was not found.")
                    )
                )
            );
        }
        else
        {
            this.Context.Response.StatusCode = 400;
            this.MainContent.Add(
                new ContentContainer(
                    InfoBox.Error(
                        new H2("Package Not Found"),
                        new P(this.PUrl + " is an invalid purl.")
                    )
                )
            );
        }
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Page-level gate: a user with list rights in no feed is denied outright, while the query
        // above still filters feed by feed.
        if (!WebUserContext.IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask.ListPackages))
            throw new SecuredTaskDeniedException(ProGetSecuredTask.ListPackages, WebUserContext.UserInfo?.Name);
    }
}
