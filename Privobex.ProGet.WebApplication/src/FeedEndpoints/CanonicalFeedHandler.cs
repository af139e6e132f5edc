/*
 * Serves HTTP requests for feed endpoints whose URL starts with a fixed pattern followed by a feed
 * name. Each request first passes a license check. Its path is then split into a feed of the
 * expected type and the remaining relative URL, and both go with a web API context to the derived
 * handler's ProcessRequestAsync. Failures become responses: feed lookup errors give 404, denied
 * secured tasks give 401 or 403, HTTP exceptions keep their own code, other errors give 500, and
 * cancellation is only logged. Once resolved, the feed is disposed whatever the outcome.
 */
using System;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

/// <summary>
/// Derived classes supply FeedUrlPattern and the per-request processing, and TFeed limits which
/// feed type the endpoint accepts.
/// </summary>
internal abstract class CanonicalFeedHandler<TFeed> : FeedHandler<TFeed>, ICanonicalFeedHandler, IHttpAsyncHandler
    where TFeed : Feed
{
    public abstract string FeedUrlPattern { get; }
    protected virtual string FeedNameSeparator => "/";

    /// <summary>
    /// With a pattern of "/nuget/", the path "/nuget/my%20feed/v3/index.json" becomes
    /// "my%20feed/v3/index.json" and the separator is found at 9. The feed name then unescapes to
    /// "my feed", while the relative URL stays escaped as "v3/index.json".
    /// </summary>
    protected virtual (TFeed feed, string relativeUrl) GetFeedRequestArguments(AhHttpContext context)
    {
        var urlPath = context.Request.Url.AbsolutePath;

        if (urlPath.Length < this.FeedUrlPattern.Length)
            throw new InvalidOperationException($"Expected \"{urlPath}\" to start with \"{this.FeedUrlPattern}\"");
        // Drops as many leading characters as the pattern has; the characters themselves are not
        // compared here.
        urlPath = urlPath[this.FeedUrlPattern.Length..];

        var indexOfSeparator = urlPath.IndexOf(this.FeedNameSeparator);
        if (indexOfSeparator <= 0 && string.IsNullOrEmpty(urlPath))
            throw new InvalidOperationException($"Expected \"{urlPath}\" to match \"{this.FeedUrlPattern}feedName{this.FeedNameSeparator}...\"");

        var feedName = Uri.UnescapeDataString(indexOfSeparator >= 0 ? urlPath[..indexOfSeparator] : urlPath);
        // An unknown name and a feed of another type both raise FeedException subclasses, which
        // the request handler answers with 404.
        var feed = Feed.GetFeed(feedName) ?? throw new FeedNotFoundException(feedName);
        if (feed is not TFeed tf)
            throw new FeedTypeException(feed);

        var relativeUrl = urlPath[(indexOfSeparator + this.FeedNameSeparator.Length) ..];
        return (tf, relativeUrl);
    }

    async Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
    {
        TFeed? feed = null;
        try
        {
            // This is checked before the URL is parsed, so an invalid license answers 503 for
            // every feed path and leaves feed null.
            if (!LicensingInformation.Current.IsValid)
            {
                context.Response.StatusDescription = "License Key Invalid";
                context.Response.StatusCode = 503; // 503 Server Error
                context.Response.Output.Write("The license key is invalid.");
                return;
            }

            (feed, var relativeUrl) = this.GetFeedRequestArguments(context);

            // ProGet may receive free-tier API packages, but if we're not using a free connector, we need to record this for licensing purposes.
            if (!string.IsNullOrEmpty(context.Request.Headers["X-ProGet-Free"]) && !context.Request.IsLocal && !LicensingInformation.IsFreeConnectorsInclused && !LicensingInformation.IsEdgeNode)
            {
                // Only remote requests with a non-empty X-ProGet-Free header reach this block, and
                // only on an instance that neither includes free connectors nor runs as an edge
                // node.
                context.Response.AppendHeader("X-ProGet-NoFreeConnectors", "1");

                var ip = context.Request.GetClientIPAddress();
                var ua = context.Request.UserAgent;

                // The client IP and user agent are joined, lowercased and hashed with SHA-256, and
                // the hash is stored along with the feed ID and the raw IP and user agent.
                using var sha256 = HashFactory.GetSHA256();
                var hash = sha256.ComputeHash(PrivobexLib.UTF8Encoding.GetBytes((ip + ua).ToLowerInvariant()));
                DB.ProGetLicensingViolations_RecordViolation((int)feed.FeedId, null, hash, null, ip, ua);
            }

            // Hands the parsed feed and relative URL to the derived handler, together with a web
            // API context built for them.
            await this.ProcessRequestAsync(context, CreateWebApiContext(context, feed, relativeUrl), feed, relativeUrl);
        }
        catch (FeedException fex)
        {
            context.Response.StatusCode = 404;
            context.Response.ContentType = "text/plain";
            context.Response.Write(fex.Message);
        }
        catch (SecuredTaskDeniedException stde)
        {
            // Any failure while replacing the response with the error is swallowed by the empty
            // catch below.
            try
            {
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                // Anonymous callers get 401 with a Basic challenge whose realm names the feed; if
                // parsing had not finished, feed is null and the name is left blank. Signed-in
                // users get a logged 403.
                if (WebUserContext.IsAnonymous)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + feed?.FeedName + "\"");
                }
                else
                {
                    WUtil.LogFeedException(403, feed, context, stde);
                    context.Response.StatusCode = 403;
                }

                this.HandleError(context, stde);
            }
            catch
            {
                // ignored
            }
        }
        catch (HttpException hex)
        {
            if (hex.HttpCode != 401) // don't log non-authenticated because that's normal behavior
                WUtil.LogFeedException(hex.HttpCode, feed, context, hex);

            try
            {
                Logger.Log(MessageLevel.Debug, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {hex.Message}", "Web", hex.ToString(), hex);
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                // The exception's own code becomes the status, so an HttpException with 401
                // reaches the client as 401 without being logged.
                context.Response.StatusCode = hex.HttpCode;

                this.HandleError(context, hex);
            }
            catch
            {
                // ignored
            }
        }
        catch (OperationCanceledException)
        {
            // No status or body is set for cancellation.
            Logger.Log(MessageLevel.Debug, $"Cancellation occurred while processing a {context.Request.HttpMethod} request to {context.Request.Url}.");
        }
        catch (Exception ex) when (ex is not System.Threading.ThreadAbortException)
        {
            try
            {
                Logger.Log(MessageLevel.Error, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex.Message}", "Web", ex.ToString(), ex);
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                context.Response.StatusCode = 500;

                this.HandleError(context, ex);
            }
            catch
            {
                // ignored
            }
        }
        finally
        {
            // Runs after success and after every caught error, releasing the feed once
            // GetFeedRequestArguments has returned it.
            feed?.Dispose();
        }
    }

    public abstract class FeedException : ApplicationException
    {
        protected FeedException(string message) : base(message) { }
    }
    public sealed class FeedNotFoundException : FeedException
    {
        public FeedNotFoundException(string feedName) : base($"A feed named \"{feedName}\" could not be found") { }
    }
    public sealed class FeedTypeException : FeedException
    {
        public FeedTypeException(Feed feed) : base($"The feed named \"{feed.FeedName}\" is a {feed.FeedType} feed, and cannot be accessed through this endpoint, which expects a {typeof(TFeed).Name} feed.") { }
    }
}
