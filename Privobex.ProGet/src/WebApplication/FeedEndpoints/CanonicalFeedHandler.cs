/*
 * Routes a feed request by cutting FeedUrlPattern off the request path, reading the next segment
 * as the feed name and loading that feed, which must be of type TFeed. The request handler checks
 * the license first. It then resolves the feed and records a licensing violation for some
 * free-connector requests. Finally it passes the feed and the rest of the path to the
 * ProcessRequestAsync overload along with a WebApiContext. Exceptions become status codes: feed
 * lookup errors 404, denied tasks 401 or 403, HttpException its own code, anything else 500. At
 * the end the feed is disposed if it implements IDisposable.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

/// <summary>
/// Base class for ProGet feeds.
/// </summary>
internal abstract class CanonicalFeedHandler<TFeed> : FeedHandler<TFeed>, ICanonicalFeedHandler
    where TFeed : Feed
{
    /// <summary>
    /// Path prefix in front of the feed name. Its length is cut off the absolute path, so a
    /// trailing separator belongs in it, as in "/nuget/".
    /// </summary>
    public abstract string FeedUrlPattern { get; }

    /// <summary>
    /// Text between the feed name and the rest of the path; its length is used to step past it.
    /// </summary>
    protected virtual string FeedNameSeparator => "/";

    /// <summary>
    /// Example: pattern "/nuget/" and path "/nuget/my%20feed/v3/index.json" give remainder
    /// "my%20feed/v3/index.json", separator index 9, feed name "my feed" and relative URL
    /// "v3/index.json".
    /// </summary>
    protected virtual (TFeed Feed, string RelUrl) GetFeedRequestArguments(AhHttpContext context)
    {

        string relUrl = context.Request.Url.AbsolutePath;
        // Only the lengths are compared; the prefix text itself is not checked before it is cut
        // off.
        if (relUrl.Length < this.FeedUrlPattern.Length)
            throw new InvalidOperationException($"Expected \"{relUrl}\" to start with \"{this.FeedUrlPattern}\"");

        relUrl = relUrl[this.FeedUrlPattern.Length..];
        var firstSlash = relUrl.IndexOf(this.FeedNameSeparator);
        if (firstSlash <= 0 && string.IsNullOrEmpty(relUrl))
            throw new InvalidOperationException($"Expected \"{relUrl}\" to match \"{this.FeedUrlPattern}feedName{this.FeedNameSeparator}...\"");

        // The name is URL-decoded before lookup, so %20 becomes a space.
        var feedName = Uri.UnescapeDataString(firstSlash < 0 ? relUrl : relUrl[..firstSlash]);
        // An unknown name throws FeedNotFoundException and a feed of another type throws
        // FeedTypeException; the handler below turns both into 404 responses.
        var feed = Feed.GetFeedOrNull(feedName) ?? throw new FeedNotFoundException(feedName);
        if (feed is not TFeed subfeed)
            throw new FeedTypeException(feed);

        return (subfeed, relUrl[(firstSlash + this.FeedNameSeparator.Length)..]);
    }

    async Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
    {
        TFeed? feed = null;
        try
        {
            // Checked before the feed is resolved, so an invalid license returns 503 for any path,
            // even one that names no feed.
            if (!LicensingInformation.Current.IsValid)
            {
                context.Response.StatusDescription = "License Key Invalid";
                context.Response.StatusCode = 503;
                context.Response.Output.Write("The license key is invalid.");
                return;
            }

            (feed, var url) = this.GetFeedRequestArguments(context);

            // A non-local request with a non-empty X-ProGet-Free header is recorded as a violation
            // unless free connectors are included or this is an edge node; the request still goes
            // on.
            if (!string.IsNullOrEmpty(context.Request.Headers["X-ProGet-Free"]) && !context.Request.IsLocal && !LicensingInformation.IsFreeConnectorsInclused && !LicensingInformation.IsEdgeNode)
            {
                context.Response.AppendHeader("X-ProGet-NoFreeConnectors", "1");
                var ipAddress = context.Request.GetClientIPAddress();
                var ua = context.Request.UserAgent;
#pragma warning disable SCS0006 // intetionally using SHA256 to maintain compatibility
                using var sha256 = HashFactory.GetSHA256();
#pragma warning restore SCS0006
                // The stored hash is SHA-256 over the client IP and user agent, joined and
                // lowercased; the raw IP and agent are recorded too.
                var hashBytes = sha256.ComputeHash(PrivobexLib.UTF8Encoding.GetBytes((ipAddress + ua).ToLowerInvariant()));
                DB.ProGetLicensingViolations_RecordViolation(feed.FeedId, null, hashBytes, null, ipAddress, ua);
            }

            await this.ProcessRequestAsync(context, CreateWebApiContext(context, feed, url), feed, url);
        }
        catch (FeedException ex)
        {
            // The 404 body is the exception's message as plain text.
            context.Response.StatusCode = 404;
            context.Response.ContentType = "text/plain";
            context.Response.Write(ex.Message);
        }
        catch (SecuredTaskDeniedException ex)
        {
            // The empty catch swallows any failure while writing the error response, so it does
            // not propagate from this catch.
            try
            {
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                // Anonymous callers get 401 with a Basic challenge naming the feed; if the feed
                // was not yet assigned, the realm ends with an empty name. Signed-in users get a
                // logged 403.
                if (WebUserContext.IsAnonymous)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + feed?.FeedName + "\"");
                }
                else
                {
                    WUtil.LogFeedException(403, feed, context, ex);
                    context.Response.StatusCode = 403;
                }
                this.HandleError(context, ex);
            }
            catch
            {
            }
        }
        catch (HttpException ex4)
        {
            // A 401 is not written to the feed log, only to the debug log below.
            if (ex4.HttpCode != 401)
                WUtil.LogFeedException(ex4.HttpCode, feed, context, ex4);

            try
            {
                Logger.Log(MessageLevel.Debug, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex4.Message}", "Web", ex4.ToString(), ex4);
                context.Response.ClearHeaders();
                context.Response.ClearContent();
                context.Response.StatusCode = ex4.HttpCode;
                this.HandleError(context, ex4);
            }
            catch
            {
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged at debug level; the response is left as it is.
            Logger.Log(MessageLevel.Debug, $"Cancellation occurred while processing a {context.Request.HttpMethod} request to {context.Request.Url}.");
        }
        catch (Exception ex3) when (ex3 is not System.Threading.ThreadAbortException)
        {
            // ThreadAbortException is kept out by the filter; every other failure is logged as an
            // error and returned as 500.
            try
            {
                Logger.Log(MessageLevel.Error, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex3.Message}", "Web", ex3.ToString(), ex3);
                context.Response.ClearHeaders();
                context.Response.ClearContent();
                context.Response.StatusCode = 500;
                this.HandleError(context, ex3);
            }
            catch
            {
            }
        }
        finally
        {
            (feed as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Indicates the type of exception that occured working with a feed.
    /// </summary>
    public abstract class FeedException : ApplicationException
    {
        protected FeedException(string message) : base(message) { }
    }

    public sealed class FeedNotFoundException(string feedName)
        : FeedException("A feed named \"" + feedName + "\" could not be found")
    {
    }

    public sealed class FeedTypeException(Feed feed)
        : FeedException($"The feed named \"{feed.FeedName}\" is a {feed.FeedType} feed, and cannot be accessed through this endpoint, which expects a {typeof(TFeed).Name} feed.")
    {
    }
}
