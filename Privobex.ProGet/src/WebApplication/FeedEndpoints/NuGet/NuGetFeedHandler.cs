/*
 * Entry point for NuGet feed requests, routing each one by URL prefix and HTTP method to the V3
 * service index, package icons, the v2 OData API, or NuGetApi for package push, download and
 * delete. It also builds the caller's WebApiContext, reading the X-NUGET-APIKEY header when the
 * base context found no key.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal sealed partial class NuGetFeedHandler : FeedHandler<NuGetFeed>
{
    /// <summary>
    /// Single shared instance; the handler keeps no per-request state.
    /// </summary>
    public static readonly NuGetFeedHandler Instance = new();

    private const string ApiKeyHeader = "X-NUGET-APIKEY";

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NuGetFeed feed, string relativeUrl)
    {
        // A null context means no processing; CreateWebApiContext below returns null only after
        // writing a 403.
        if (apiContext == null)
            return;

        // v3/ URLs go to the service index with the prefix removed, but only when V3 is enabled;
        // otherwise they fall through to the checks below.
        if (relativeUrl.StartsWith("v3/", StringComparison.OrdinalIgnoreCase) && feed.ApiV3Enabled)
        {
            await V3.ServiceIndexHandler.ProcessRequestAsync(feed, apiContext, context, relativeUrl["v3/".Length..]);
        }
        else if (relativeUrl.StartsWith("icon/", StringComparison.OrdinalIgnoreCase))
        {
            await NuGetPackageIconHandler.ProcessIconRequestAsync(context, apiContext, feed, relativeUrl["icon/".Length..]);
        }
        else if (
            (string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            && !IsNuGetApiRegex().IsMatch(relativeUrl)
        )
        {
            if (feed.ApiV2Enabled)
            {
                await ODataHandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            }
            else
            {
                NuGetApi.WriteError(context, feed, System.Net.HttpStatusCode.BadRequest, "NuGet API v2 is disabled for this feed.");
            }
        }
        else
        {
            // The remaining requests, such as PUT, DELETE, HEAD and GET on package URLs, go to
            // NuGetApi, which answers unknown methods with 405.
            await NuGetApi.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
        }
    }

    /// <summary>
    /// Keeps the base context when it already carries key data. Otherwise a non-empty
    /// X-NUGET-APIKEY header is turned into a context, and without one a keyless context is made by
    /// CreateWithoutKey.
    /// </summary>
    protected override Privobex.ProGet.WebApplication.Security.WebApiContext? CreateWebApiContext(AhHttpContext context, NuGetFeed feed, string relativeUrl)
    {
        try
        {
            var apiContext = base.CreateWebApiContext(context, feed, relativeUrl);

            if (apiContext.KeyData != null)
                return apiContext;

            if (!string.IsNullOrEmpty(context.Request.Headers[ApiKeyHeader]))
                return WebApiContext.CreateFromKey(context, context.Request.Headers[ApiKeyHeader]!, true);
            else
                return WebApiContext.CreateWithoutKey(context);
        }
        catch (Exception ex) when (!feed.IgnoreInvalidApiKeys)
        {
            // Reached only when IgnoreInvalidApiKeys is off; with it on, the exception filter is
            // false and the exception propagates to the caller.
            NuGetApi.WriteError(context, feed, System.Net.HttpStatusCode.Forbidden, "Invalid API key: ", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Matches package or symbolpackage, optionally followed by a path, ignoring case; such URLs go
    /// to NuGetApi even for GET and POST.
    /// </summary>
    [GeneratedRegex("^(symbol)?package(/.*)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex IsNuGetApiRegex();
}
