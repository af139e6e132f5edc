/*
 * Answers npm full-registry listing requests (-/all and -/all/since) on an npm feed with an empty
 * JSON array and a notice header. Any other relative URL is declined by returning false.
 */
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.FeedEndpoints;
using Privobex.ProGet.WebApplication.IsolatedOperations.NpmOps;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Upack;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmAllPackageMetadataHandler : NpmFeedHandlerBase
{
    protected override ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // The match is exact and case-sensitive; a trailing slash or query-like suffix makes the
        // handler report the request as not handled.
        if (relativeUrl != "-/all" && relativeUrl != "-/all/since")
            return ValueTask.FromResult(false);

        context.Response.AppendHeader("npm-notice", "update to the newest npm client for improved search results: npmjs.com/get-npm");
        context.Response.ContentType = "application/json";
        // The body is written as a raw UTF-8 literal, so no JSON writer or encoding step is
        // involved.
        context.Response.OutputStream.Write("[]"u8);
        return ValueTask.FromResult(true);
    }
}
