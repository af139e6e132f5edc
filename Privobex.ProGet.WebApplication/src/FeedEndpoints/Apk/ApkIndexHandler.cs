/*
 * Serves the binary APK index for one path segment of the feed, for URLs such as
 * "main/APKINDEX.tar.gz". Any other URL is declined so that later sub-handlers can try it.
 */
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Entities;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.UPack;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkIndexHandler : EndpointSubhandler<ApkFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        if (!relativeUrl.EndsWith("/APKINDEX.tar.gz"))
            return false;

        var split = relativeUrl.Split('/');
        // "main/APKINDEX.tar.gz" splits into ["main", "APKINDEX.tar.gz"] and is accepted, while
        // "a/main/APKINDEX.tar.gz" gives three parts and is declined.
        if (split.Length != 2)
            return false;

        // The method check runs only after the URL has matched, so other URLs are never affected
        // by it.
        context.Request.EnsureMethod("GET", "HEAD");
        apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, feed.FeedId);

        context.Response.ContentType = "application/octet-stream";
        // split[0] picks which index is written, for example "main".
        await feed.WriteApkIndexBinaryAsync(split[0], context.Response.OutputStream);

        return true;
    }
}
