/*
 * Answers the legacy npm "list all packages" URLs, "-/all" and "-/all/since", with an empty JSON
 * array and a notice header. Any other relative URL is declined by returning false without
 * touching the response.
 */
using System.IO.Compression;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmAllPackageMetadataHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (relativeUrl != "-/all" && relativeUrl != "-/all/since")
            return ValueTask.FromResult(false);

        context.Response.AppendHeader("npm-notice", "update to the newest npm client for improved search results: npmjs.com/get-npm");
        context.Response.ContentType = "application/json";

        // The body is a fixed empty array whatever the feed holds, so a client calling either URL
        // gets no packages back.
        context.Response.OutputStream.Write("[]"u8);
        return ValueTask.FromResult(true);
    }
}
