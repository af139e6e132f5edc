/*
 * Handles package deletion requests. It first checks the caller against the feed's API key or a
 * username:password key, then requires the DeletePackage privilege on the feed, then removes the
 * package with the parsed ID and version. Failures are raised as HandlerException, which the
 * dispatcher turns into the HTTP status.
 */
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    internal static partial class NuGetApi
    {
        private static class DeleteHandler
        {
            public static async Task ProcessDeleteRequestAsync(HttpContext context, RequestData urlData)
            {
                AuthenticateUser(context, urlData);

                if (!WebUserContext.IsAuthorizedForTask(IndividualFeedRolePrivileges.DeletePackage, urlData.Feed.Feed_Id))
                    throw new HandlerException(HttpStatusCode.Forbidden, "You are not authorized to delete a package in this feed.");

                using (var feed = new NuGetFeed(urlData.Feed))
                {
                    await feed.DeletePackageAsync(urlData.PackageId, urlData.PackageVersion);
                }
            }
        }
    }
}
