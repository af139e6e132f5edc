/*
 * Wraps every Marketplace subhandler so that an HttpException raised during handling becomes a
 * JSON MarketplaceErrorResponse instead of propagating. Because the override is sealed, derived
 * handlers supply only ProcessMarketplaceRequestAsync and cannot skip this wrapper. A false
 * result, meaning the URL did not match, passes through unchanged.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal abstract class MarketplaceHandlerBase : EndpointSubhandler<OpenVsxFeed>
{
    protected abstract Task<bool> ProcessMarketplaceRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl);

    public sealed override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        try
        {
            return await this.ProcessMarketplaceRequestAsync(context, apiContext, feed, relativeUrl);
        }
        catch (HttpException ex)
        {
            // Once headers are sent they can no longer be replaced, so the error body is dropped.
            // Either way true is returned, so OpenVsxFeedHandler stops looping and does not add
            // its own 404.
            if (!context.Response.HeadersWritten)
            {
                context.Response.ClearContent();
                context.Response.ClearHeaders();
                context.Response.ContentType = "application/json";

                // The HTTP code goes into the JSON body as a field, alongside a UTC timestamp, the
                // exception message and the request path.
                var error = new MarketplaceErrorResponse(DateTime.UtcNow, ex.HttpCode, ex.Message, context.Request.Url.AbsolutePath);
                JsonSerializer.Serialize(context.Response.OutputStream, error, OpenVsxJsonContext.Default.MarketplaceErrorResponse);
            }

            return true;
        }
    }
}
