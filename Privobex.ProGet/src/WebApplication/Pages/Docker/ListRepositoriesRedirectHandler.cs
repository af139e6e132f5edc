/*
 * Redirects a name-based registry URL, meaning /containers/registry/ followed by exactly one path
 * segment, to the ID-based ListRepositoriesPage. The segment is unescaped and looked up in
 * FeedCache. An unknown name or a feed whose type is not Docker yields a 404. Privilege validation
 * does nothing here, while the target page carries its own ViewFeeds requirement.
 */
using System;
using System.Threading.Tasks;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
namespace Privobex.ProGet.WebApplication.Pages.Docker;

[RegexUrl(ListRepositoriesPageBasePath, "[^/]+$")]
internal sealed class ListRepositoriesRedirectHandler : SimplePageBase, IPrivilegesValidator
{
    private const string ListRepositoriesPageBasePath = "/containers/registry/";

    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ListRepositoriesRedirectHandler>();
    }
    public override Task ProcessRequestAsync(AhHttpContext context)
    {
        var path = context.Request.Url.AbsolutePath;
        // Everything after the base path is the feed name. For example,
        // "/containers/registry/my%20feed" becomes "my feed".
        var feedName = Uri.UnescapeDataString(path[ListRepositoriesPageBasePath.Length..]);

        var feed = FeedCache.GetFeed(feedName);
        if (feed == null || feed.FeedType_Name != "Docker")
        {
            throw new HttpException(404, "Container registry " + feedName + " not found.");
        }

        context.Response.Redirect(ListRepositoriesPage.BuildUrl(feed.Feed_Id));
        return Task.CompletedTask;
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        return;
    }
}
