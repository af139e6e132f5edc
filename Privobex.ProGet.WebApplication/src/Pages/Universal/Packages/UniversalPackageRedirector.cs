/*
 * Handler that redirects to the page for the highest version of a package in a feed. When the feed
 * returns no versions of that package, it answers 404 with a plain message. BuildUrl creates the
 * query string this handler reads.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.PageFree;
using Privobex.ProGet.Feeds.Universal;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages
{
    [CanonicalUrl("/proget-feeds/latest")]
    internal sealed class UniversalPackageRedirector : Privobex.Web.Handlers.SimpleAsyncHandler
    {
        public static string BuildUrl(int feedId, string group, string name)
        {
            // A null group becomes an empty string, but name must be non-null, because
            // Uri.EscapeDataString throws ArgumentNullException on null.
            return string.Format("/proget-feeds/latest?feedId={0}&group={1}&name={2}", feedId, System.Uri.EscapeDataString(group ?? string.Empty), System.Uri.EscapeDataString(name));
        }

        protected override async Task ProcessRequestAsync(HttpContext context)
        {
            // int.Parse throws when feedId is missing or not an integer, so the request fails
            // before any feed lookup.
            var feedId = int.Parse(context.Request.QueryString["feedId"]);
            var group = context.Request.QueryString["group"];
            var name = context.Request.QueryString["name"];
            // The using block disposes the feed after either the 404 response or the redirect.
            using (var feed = UniversalFeed.GetUniversalFeed(feedId))
            {
                var packages = await feed.GetPackageVersionsAsync(group, name);
                // Versions are sorted by their own ordering, highest first. An empty result gives
                // null, which leads to the 404 branch.
                var package = packages.OrderByDescending(p => p.Version).FirstOrDefault();
                if (package == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Write("The specified package was not found in this feed.");
                    return;
                }

                // The target URL uses the feed name rather than the id, and the chosen package's
                // own Group, Name and Version.
                context.Response.Redirect(UniversalPackageVersionPage.BuildUrl(feed.FeedName, package.Group, package.Name, package.Version.ToString()));
            }
        }
    }
}
