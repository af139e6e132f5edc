/*
 * Handles name-based URLs of the form /containers/registry/{name} by finding the feed with that
 * name and redirecting to the id-based repository list page.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Functions;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [RegexUrl("/containers/registry/", "[^/]+$")]
    internal sealed class ListRepositoriesRedirectHandler : SimplePageBase, IPrivilegesValidator
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ListRepositoriesRedirectHandler>();
        }

        public override Task ProcessRequestAsync(AhHttpContext context)
        {
            var url = context.Request.Url.AbsolutePath;
            // Strips the prefix and unescapes the rest, so "/containers/registry/my%20feed" gives
            // "my feed".
            var feedName = Uri.UnescapeDataString(url[("/containers/registry/".Length)..]);

            var feed = FeedCache.GetFeed(feedName);

            // The type check is an exact, case-sensitive match on "Docker".
            if (feed == null || feed.FeedType_Name != "Docker")
            {
                throw new HttpException(404, $"Container registry {feedName} not found.");
            }

            context.Response.Redirect(ListRepositoriesPage.BuildUrl(feed.Feed_Id));

            return Task.CompletedTask;
        }

        /// <summary>
        /// This handler performs no privilege check. ListRepositoriesPage requires ManageFeed.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
