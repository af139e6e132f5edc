/*
 * Base class for per-type feed handlers. The untyped IFeedHandler entry point casts the feed to
 * TFeed and rejects every request with 503 while the license is invalid. It then builds a
 * WebApiContext from the request credentials and calls the abstract typed ProcessRequestAsync.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

internal abstract class FeedHandler<TFeed> : IFeedHandler
    where TFeed : Feed
{
    public abstract Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, TFeed feed, string relativeUrl);

    /// <summary>
    /// Credential precedence is X-ApiKey, then X-ProGet-ApiKey, then basic authentication.
    /// Subclasses may override this for other schemes.
    /// </summary>
    protected virtual WebApiContext CreateWebApiContext(AhHttpContext context, TFeed feed, string relativeUrl)
    {
        if (!string.IsNullOrEmpty(context.Request.Headers["X-ApiKey"]))
        {
            return WebApiContext.CreateFromKey(context, context.Request.Headers["X-ApiKey"], true);
        }
        else if (!string.IsNullOrEmpty(context.Request.Headers["X-ProGet-ApiKey"]))
        {
            return WebApiContext.CreateFromKey(context, context.Request.Headers["X-ProGet-ApiKey"], true);
        }
        else
        {
            return WebApiContext.CreateFromBasicAuth(context);
        }
    }
    private Task ProcessRequestAsyncInternal(AhHttpContext context, TFeed feed, string relativeUrl)
    {
        // Runs before the API context is created, so no credentials are processed while the
        // license is invalid.
        if (!LicensingInformation.Current.IsValid)
        {
            context.Response.StatusDescription = "License Key Invalid";
            context.Response.StatusCode = 503;
            context.Response.Output.Write("The license key is invalid.");
            return Task.CompletedTask;
        }

        return this.ProcessRequestAsync(context, this.CreateWebApiContext(context, feed, relativeUrl), feed, relativeUrl);
    }

    /// <summary>
    /// Clears the body and writes the exception message. Callers set the status code beforehand.
    /// </summary>
    public virtual void HandleError(AhHttpContext context, Exception ex)
    {
        context.Response.ClearContent();
        context.Response.Output.Write(ex.Message);
    }

    /// <summary>
    /// The cast throws if the feed is not a TFeed.
    /// </summary>
    Task IFeedHandler.ProcessRequestAsync(AhHttpContext context, Feed feed, string relativeUrl) => this.ProcessRequestAsyncInternal(context, (TFeed)feed, relativeUrl);
}
