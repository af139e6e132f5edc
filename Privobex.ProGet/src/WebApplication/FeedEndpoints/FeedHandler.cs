/*
 * Base class for per-type feed handlers. The untyped IFeedHandler entry casts the feed to TFeed
 * and answers 503 when the licence is invalid. Otherwise it builds a WebApiContext from the
 * request headers and only then calls the subclass's typed ProcessRequestAsync.
 */
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

internal abstract class FeedHandler<TFeed> : IFeedHandler
    where TFeed : Feed
{
    public abstract Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, TFeed feed, string relativeUrl);

    /// <summary>
    /// The X-ApiKey header wins over the second API-key header, and Basic authentication is used
    /// only when both are empty; subclasses may override this.
    /// </summary>
    protected virtual WebApiContext CreateWebApiContext(AhHttpContext context, TFeed feed, string relativeUrl)
    {
        if (!string.IsNullOrEmpty(context.Request.Headers["X-ApiKey"]))
            return WebApiContext.CreateFromKey(context, context.Request.Headers["X-ApiKey"], true);

        if (!string.IsNullOrEmpty(context.Request.Headers["X-ProGet-ApiKey"]))
            return WebApiContext.CreateFromKey(context, context.Request.Headers["X-ProGet-ApiKey"], true);

        return WebApiContext.CreateFromBasicAuth(context);
    }

    Task IFeedHandler.ProcessRequestAsync(AhHttpContext context, Feed feed, string relativeUrl)
    {
        // If the feed is not a TFeed, the cast throws InvalidCastException, which
        // FeedRequestHandler's general catch turns into a 500.
        return this.ProcessRequestAsyncInternal(context, (TFeed)feed, relativeUrl);
    }
    private Task ProcessRequestAsyncInternal(AhHttpContext context, TFeed feed, string relativeUrl)
    {
        if (!LicensingInformation.Current.IsValid)
        {
            context.Response.StatusDescription = "License Key Invalid";
            context.Response.StatusCode = 503;
            context.Response.Output.Write("The license key is invalid.");
            return Task.CompletedTask;
        }

        var apiContext = CreateWebApiContext(context, feed, relativeUrl);
        return this.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
    }

    /// <summary>
    /// Replaces any body with the exception message; the caller has already set the status code.
    /// </summary>
    public virtual void HandleError(AhHttpContext context, Exception ex)
    {
        context.Response.ClearContent();
        context.Response.Output.Write(ex.Message);
    }
}
