/*
 * Resolves a package URL from the query string to a package page. The request handler parses it,
 * walks each feed whose package type matches and which the user may view, and redirects to the
 * overview of the first browsable feed that returns details for the package. When parsing fails or
 * no feed has the package, the base page renders, and CreateChildControls answers 404 for a parsed
 * but unfound purl or 400 for one that did not parse.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.Pages.Packages;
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
    public string PUrl { get; set; } = null!;

    /// <summary>
    /// The purl is passed as the PUrl query argument, the same property ProcessRequestAsync parses.
    /// </summary>
    public static string BuildUrl(string purl) => HttpArgumentProvider.BuildUrl<BrowsePurlPage>(Arg("PUrl", purl));

    public override async Task ProcessRequestAsync(AhHttpContext context)
    {
        if (Privobex.ProGet.PUrl.TryParse(this.PUrl, out var purl))
        {
            // Feeds are filtered in memory by package type and then by per-feed view rights, so
            // feeds the user cannot view are never searched.
            var feeds = await DB.Feeds_GetFeedsAsync(false);
            var viewableFeeds = feeds
                .Where(f => FeedTypes.ToPUrlPackageType(f.FeedType_Name) == purl.PackageType)
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeed, f.Feed_Id));

            // Feed list order decides which feed wins when several hold the package, because the
            // loop stops at the first hit.
            foreach (var feedEntity in viewableFeeds)
            {
                // The using declaration disposes each feed at the end of its iteration, including
                // the one that triggers the redirect.
                using var feed = Feed.GetFeed(feedEntity);
                // A feed that cannot be browsed is skipped, and later feeds in the list are still
                // tried.
                if(feed is not IBrowsablePackageFeed cpf)
                    continue;

                var id = cpf.FromPUrl(purl);
                var details = await cpf.GetPackageDetailsAsync(id);
                if (details != null)
                {
                    // Returning here skips base.ProcessRequestAsync, so no page content is
                    // rendered alongside the redirect.
                    context.Response.Redirect(PackageOverviewPage.BuildUrl(feed.FeedId, id));
                    return;
                }
            }
        }

        // Reached when the purl did not parse or no feed returned details; CreateChildControls
        // parses the same value again to pick the status and message.
        await base.ProcessRequestAsync(context);
    }

    protected override void CreateChildControls()
    {
        if (Privobex.ProGet.PUrl.TryParse(this.PUrl, out var purl))
        {
            this.Context.Response.StatusCode = 404;
            this.MainContent.Add(new ContentContainer(InfoBox.Error(new H2("Package Not Found"), new P($"{purl.GroupAndName} {purl.PackageVersion} was not found."))));
        }
        else
        {
            this.Context.Response.StatusCode = 400;
            this.MainContent.Add(new ContentContainer(InfoBox.Error(new H2("Package Not Found"), new P($"{PUrl} is an invalid purl."))));
        }
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Only requires view rights in some feed; ProcessRequestAsync still filters each feed by
        // the user's rights.
        if (!WebUserContext.IsAuthorizedForTaskInAtLeastOneFeed(ProGetSecuredTask.ViewFeed))
            throw new SecuredTaskDeniedException(ProGetSecuredTask.ViewFeed, WebUserContext.UserInfo?.Name);
    }
}
