/*
 * Serves the binary APKINDEX.tar.gz of one repository for URLs of the form repo/APKINDEX.tar.gz.
 * The index is written straight to the response output stream.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Apk;

internal sealed class ApkIndexHandler : EndpointSubhandler<ApkFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ApkFeed feed, string relativeUrl)
    {
        if (!relativeUrl.EndsWith("/APKINDEX.tar.gz"))
            return false;

        // Exactly two segments are required; for example, 'main/APKINDEX.tar.gz' gives repo
        // 'main', and deeper paths fall through.
        var parts = relativeUrl.Split('/');
        if (parts.Length != 2)
            return false;

        var repoName = parts[0];

        context.Request.EnsureMethod("GET", "HEAD");
        
        // Repeats the read check that ApkFeedHandler already makes before dispatch.
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedEndpoint_ReadPackage, feed.FeedId);

        context.Response.ContentType = "application/octet-stream";

        await feed.WriteApkIndexBinaryAsync(repoName, context.Response.OutputStream);

        return true;
    }
}
