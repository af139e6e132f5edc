/*
 * Answers info/<name> requests with the info document built from the gem records that the feed
 * returns for that name. The document is written through WriteInfoDocument into the output stream
 * from GetOutputStreamWithCompression.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class RubyGemsInfoHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        // The prefix test is case-sensitive, unlike the specs file names.
        if (!relativeUrl.StartsWith("info/"))
            return false;

        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);

        // The name is unescaped after info/ is removed, so info/my%2Dgem looks up my-gem.
        var name = Uri.UnescapeDataString(relativeUrl[("info/".Length)..]);
        var gems = await feed.GetGemInfosAsync(name);
        // A name with no records gives 404 rather than an empty document.
        if (gems.Count == 0)
            throw new HttpException((int)HttpStatusCode.NotFound, "Gem not found.");
        using var output = context.GetOutputStreamWithCompression();
        gems.WriteInfoDocument(output);
        return true;
    }
}
