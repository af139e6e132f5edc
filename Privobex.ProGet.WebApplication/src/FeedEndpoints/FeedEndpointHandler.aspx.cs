/*
 * Routes feed endpoint URLs to a request handler for one feed. GetHttpHandler first tries the
 * canonical feed handlers by URL prefix. It then matches the universal "/endpoints/" prefix or a
 * type-specific prefix, takes the next path segment (URL-unescaped) as the feed name, and loads
 * that feed. The rest of the path becomes the inner URL for a FeedRequestHandler, which dispatches
 * by feed type and turns exceptions into status codes. When the feed is missing or its type does
 * not fit the prefix, an InvalidFeedRequestHandler is used instead.
 * ShouldBypassIntegratedAuthentication uses the same prefix table to decide whether integrated
 * authentication is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.UserDirectories;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Entities;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.FeedEndpoints.Assets;
using Privobex.ProGet.WebApplication.FeedEndpoints.Bower;
using Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;
using Privobex.ProGet.WebApplication.FeedEndpoints.Cran;
using Privobex.ProGet.WebApplication.FeedEndpoints.Helm;
using Privobex.ProGet.WebApplication.FeedEndpoints.Maven;
using Privobex.ProGet.WebApplication.FeedEndpoints.Npm;
using Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;
using Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;
using Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;
using Privobex.ProGet.WebApplication.FeedEndpoints.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

internal sealed class FeedEndpointHandler : Handler
{
    /// <summary>
    /// Returns false when no prefix matches. The prefixes for types mapped to true bypass
    /// integrated authentication for every feed. The universal prefix and the NuGet-style and
    /// UPack/Vsix prefixes bypass it only for feeds listed in configuration (see FeedIdIgnored).
    /// </summary>
    public static bool ShouldBypassIntegratedAuthentication(string urlPath)
    {
        var match = GetMatch(urlPath);
        if (match == null)
            return false;

        return match.Value.feedType switch
        {
            null => FeedIdIgnored(match.Value, urlPath),

            FeedType.NuGet => FeedIdIgnored(match.Value, urlPath),
            FeedType.NuGetV3 => FeedIdIgnored(match.Value, urlPath),
            FeedType.ProGetSDK => FeedIdIgnored(match.Value, urlPath),
            FeedType.UPack => FeedIdIgnored(match.Value, urlPath),
            FeedType.Vsix => FeedIdIgnored(match.Value, urlPath),

            FeedType.Npm => true,
            FeedType.Bower => true,
            FeedType.Maven => true,
            FeedType.Maven_Native => true,
            FeedType.RubyGems => true,
            FeedType.Pypi => true,
            FeedType.Helm => true,
            FeedType.Rpm => true,
            FeedType.Conda => true,
            FeedType.Debian2 => true,
            FeedType.Opkg => true,
            FeedType.Cran => true,
            FeedType.Pub => true,
            FeedType.Cargo => true,
            FeedType.Composer => true,
            FeedType.Conan => true,

            _ => false,
        };
    }
    /// <summary>
    /// Strips the matched prefix and reads the first remaining path segment as the feed name. For
    /// example, "/nuget/My%20Feed/v3/index.json" with prefix length 7 leaves
    /// "My%20Feed/v3/index.json", so nextIndex is 9 and the name is "My Feed". An empty, blank or
    /// unknown name gives false. Unlike GetHttpHandler, the feed is looked up through FeedCache.
    /// </summary>
    private static bool FeedIdIgnored((FeedType? feedType, int length) match, string url)
    {
        url = url[match.length..];

        int nextIndex = url.IndexOf('/');
        // Only an empty remainder, as when the URL is exactly the prefix, is rejected here. A
        // leading slash gives an empty name, and the whitespace check below rejects that.
        if (nextIndex <= 0 && string.IsNullOrEmpty(url))
            return false;

        var name = (nextIndex >= 0 ? url[..nextIndex] : url) is { Length: > 0 } value ? Uri.UnescapeDataString(value) : null;
        if (string.IsNullOrWhiteSpace(name))
            return false;
        
        var feed = FeedCache.GetFeed(name);
        if (feed == null)
            return false;

        // Bypass applies only when this feed's id is in the configured
        // IntegratedAuthenticationBypass list.
        return ProGetConfig.Web.IntegratedAuthenticationBypass.Contains(feed.Feed_Id);
    }

    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        var relativeUrl = args.Context.Request.Url.AbsolutePath;

        // Canonical handlers are checked before the prefix table, so their patterns take
        // precedence. The matching shared instance is returned directly as the HTTP handler.
        foreach (var handler in CanonicalFeedHandlers)
        {
            if (relativeUrl.StartsWith(handler.FeedUrlPattern, StringComparison.OrdinalIgnoreCase))
                return handler;
        }

        var match = GetMatch(relativeUrl);
        if (match == null)
            return null;

        // remove the pattern and look for another slash
        relativeUrl = relativeUrl[match.Value.length..];
        int nextIndex = relativeUrl.IndexOf('/');
        // Returns null, meaning no handler, when nothing follows the prefix, e.g. "/nuget/".
        if (nextIndex <= 0 && string.IsNullOrEmpty(relativeUrl))
            return null;

        var feedName = Uri.UnescapeDataString((nextIndex >= 0 ? relativeUrl[..nextIndex] : relativeUrl));
        // The inner URL is everything after the feed-name segment with leading slashes removed.
        // For example, "/nuget/Main/v3/index.json" yields feed "Main" and inner URL
        // "v3/index.json". When no slash follows the name, the inner URL is empty.
        var feed = Feed.GetFeed(feedName, null);

        // if there's no feed, or the feedtype is not NULL and doesn't match the requested type, return invalid
        if (feed == null || (match.Value.feedType != null && !IsCompatibleFeedType(match.Value.feedType.Value, feed.FeedType)))
            return new InvalidFeedRequestHandler(feed, feedName, match.Value.feedType);

        // assume the rest of it is the inner URL
        return new FeedRequestHandler(feed, nextIndex > 0 ? relativeUrl[nextIndex..].TrimStart('/') : string.Empty);
    }

    /// <summary>Determines if a feed can be accessed through the endpoint for the specified feed type</summary>
    private static bool IsCompatibleFeedType(FeedType urlType, FeedType feedType)
    {
        // The "/nuget/" endpoint serves NuGet, NuGetV3 and ProGetSDK feeds. "/upack/" serves UPack
        // and UPack_Global, and "/maven2/" serves Maven and Maven_Native. Every other type needs
        // an exact match, so an Npm feed requested through "/pypi/" is rejected.
        if (feedType is FeedType.NuGet or FeedType.NuGetV3 or FeedType.ProGetSDK)
            return urlType == FeedType.NuGet;
        if (feedType is FeedType.UPack or FeedType.UPack_Global)
            return urlType == FeedType.UPack;
        if (feedType is FeedType.Maven or FeedType.Maven_Native)
            return urlType == FeedType.Maven;
        else
            return urlType == feedType;
    }

    /// <summary>
    /// Returns the first entry in array order whose prefix starts the URL, compared
    /// case-insensitively, along with the prefix length so the caller can strip it. Both Maven
    /// entries share "/maven2/", so the earlier Maven entry is the one returned.
    /// IsCompatibleFeedType still admits Maven_Native feeds under it.
    /// </summary>
    private static (FeedType? feedType, int length)? GetMatch(string url)
    {
        foreach (var (feedType, pattern) in feedUrlPatterns)
        {
            if (url.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                return (feedType, pattern.Length);
        }

        return null;
    }

    /// <summary>
    /// Handlers that take over an entire URL prefix and bypass the feed-name parsing below.
    /// </summary>
    private static readonly ICanonicalFeedHandler[] CanonicalFeedHandlers =
    [
        Terraform.TerraformFeedHandler.Instance,
        CargoFeedHandler.Instance,
        Composer.ComposerFeedHandler.Instance
    ];

    /// <summary>
    /// A null type marks the universal prefix, whose feeds skip the type-compatibility check. Each
    /// pattern ends in a slash, so "/npmx/" does not match "/npm/".
    /// </summary>
    private static readonly (FeedType? feedType, string pattern)[] feedUrlPatterns = 
    [
        // universal
        (null, "/endpoints/"),

        // specific
        (FeedType.NuGet, "/nuget/"),
        (FeedType.Npm, "/npm/"),
        (FeedType.Bower, "/bower/"),
        (FeedType.Maven, "/maven2/"),
        (FeedType.Maven_Native, "/maven2/"),
        (FeedType.RubyGems, "/rubygems/"),
        (FeedType.UPack, "/upack/"),
        (FeedType.Vsix, "/vsix/"),
        (FeedType.Pypi, "/pypi/"),
        (FeedType.Helm, "/helm/"),
        (FeedType.Rpm, "/rpm/"),
        (FeedType.Conda, "/conda/"),
        (FeedType.Debian2, "/debian/"),
        (FeedType.Opkg, "/apk/"),
        (FeedType.Cran, "/cran/"),
        (FeedType.Pub, "/pub/"),
        (FeedType.Conan, "/conan/"),
    ];

    /// <summary>
    /// Serves one resolved feed, passing the inner URL to the IFeedHandler registered for the
    /// feed's type.
    /// </summary>
    [WriteExceptionsAsText]
    private sealed class FeedRequestHandler : IHttpAsyncHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Maps feed types to singleton handlers. Several types share one handler, e.g. all three
        /// NuGet-style types use NuGetFeedHandler. The capacity is sized to the enum's member
        /// count. Types not listed here fall through to the edge-node check and the
        /// NotSupportedException below.
        /// </summary>
        internal static readonly SortedList<FeedType, IFeedHandler> FeedHandlers =
            new(Enum.GetValues(typeof(FeedType)).Length)
            {
                { FeedType.NuGet, NuGetFeedHandler.Instance },
                { FeedType.NuGetV3, NuGetFeedHandler.Instance },
                { FeedType.Npm, NpmHandler.Instance },
                { FeedType.Bower, BowerFeedHandler.Instance },
                { FeedType.Maven, MavenFeedHandler.Instance },
                { FeedType.Maven_Native, MavenFeedHandler.Instance },
                { FeedType.UPack, UPackFeedHandler.Instance },
                { FeedType.UPack_Global, UPackFeedHandler.Instance },
                { FeedType.ProGetSDK, NuGetFeedHandler.Instance },
                { FeedType.RubyGems, RubyGemsHandler.Instance },
                { FeedType.Vsix, Vsix.VsixFeedHandler.Instance },
                { FeedType.Pypi, PypiHandler.Instance },
                { FeedType.Asset, AssetFeedHandler.Instance },
                { FeedType.Helm, HelmFeedHandler.Instance },
                { FeedType.Rpm, Rpm.RpmFeedHandler.Instance },
                { FeedType.Conda, Conda.CondaFeedHandler.Instance },
                { FeedType.Debian2, Debian2.Debian2FeedHandler.Instance },
                { FeedType.Opkg, Apk.ApkFeedHandler.Instance },
                { FeedType.Cran, CranFeedHandler.Instance },
                { FeedType.Pub, Pub.PubFeedHandler.Instance },
                { FeedType.Conan, Conan.ConanFeedHandler.Instance }
            };

        public FeedRequestHandler(Feed feed, string relativeUrl)
        {
            this.Feed = feed;
            this.RelativeUrl = relativeUrl;
        }

        public Feed Feed { get; }
        public string RelativeUrl { get; }

        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            // This early return comes before the try block, so its finally does not run on this
            // path.
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                context.Response.StatusCode = 503;
                context.Response.Write("API is currently disabled.");
                return;
            }

            IFeedHandler handler = null;

            try
            {
                if (FeedHandlers.TryGetValue(this.Feed.FeedType, out handler))
                {
                    // A request carrying X-ProGet-Free from a non-local client, on a license
                    // without free connectors and not on an edge node, gets a marker response
                    // header and is recorded as a licensing violation. The request is still
                    // served.
                    if (!string.IsNullOrEmpty(context.Request.Headers["X-ProGet-Free"])
                        && !context.Request.IsLocal
                        && !LicensingInformation.IsFreeConnectorsInclused
                        && !LicensingInformation.IsEdgeNode)
                    {
                        context.Response.AppendHeader("X-ProGet-NoFreeConnectors", "1");
                        await RecordIncomingLicensingViolationAsync(context.Request.GetClientIPAddress(), context.Request.UserAgent);
                    }

                    await handler.ProcessRequestAsync(context, this.Feed, this.RelativeUrl);
                    return;
                }

                // Reached only for feed types with no registered handler. Edge nodes answer
                // non-GET/HEAD requests with 403. Otherwise the NotSupportedException below is
                // caught by the general catch and becomes a 500.
                if (LicensingInformation.IsEdgeNode && context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
                {
                    context.Response.StatusCode = 403;
                    context.Response.Write("Changes are not allowed on a read-only edge node instance.");
                    return;
                }

                throw new NotSupportedException("This feed type does not have an API endpoint.");
            }
            catch (SecuredTaskDeniedException ex)
            {
                // Anonymous callers get 401 with a Basic challenge naming the feed. Authenticated
                // callers get 403, and only that case is logged. The response is cleared first so
                // the handler's error body replaces any partial output. Any failure while writing
                // the error is swallowed.
                try
                {
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();

                    if (WebUserContext.IsAnonymous)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + this.Feed.FeedName + "\"");
                    }
                    else
                    {
                        WUtil.LogFeedException(403, this.Feed, context, ex);
                        context.Response.StatusCode = 403;
                    }

                    handler?.HandleError(context, ex);
                }
                catch
                {
                }
            }
            catch (HttpException ex)
            {
                // A 401 is not logged as a feed exception; every other HTTP code is, before the
                // debug log entry below.
                if (ex.HttpCode != 401)
                {
                    WUtil.LogFeedException(ex.HttpCode, this.Feed, context, ex);
                }

                try
                {
                    Logger.Log(MessageLevel.Debug, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex.Message}", "Web", ex.ToString(), ex);
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                    context.Response.StatusCode = ex.HttpCode;

                    handler?.HandleError(context, ex);
                }
                catch
                {
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Debug only, and the response is left untouched.
                Logger.Log(MessageLevel.Debug, $"Cancellation occurred while processing a {context.Request.HttpMethod} request to {context.Request.Url}.");
                // munch
            }
            catch (Exception ex) when (ex is not System.Threading.ThreadAbortException)
            {
                // Any other exception becomes a 500 and is logged at Error level.
                // ThreadAbortException is excluded by the filter, so it propagates.
                try
                {
                    Logger.Log(MessageLevel.Error, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex.Message}", "Web", ex.ToString(), ex);
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                    context.Response.StatusCode = 500;

                    handler?.HandleError(context, ex);
                }
                catch
                {
                }
            }
            finally
            {
                // The feed is disposed on every path through the try block, handled errors
                // included, so the type handler must not keep using it after it returns.
                this.Feed.Dispose();
            }
        }

        /// <summary>
        /// The lowercased concatenation of IP address and user agent is hashed with SHA-256 and
        /// stored along with the raw values. Any failure is logged, not rethrown, so recording
        /// never stops the request.
        /// </summary>
        private async Task RecordIncomingLicensingViolationAsync(string ipAddress, string userAgent)
        {
            try
            {
                byte[] ipUserHash;
                using (var sha256 = HashFactory.GetSHA256())
                    ipUserHash = sha256.ComputeHash(PrivobexLib.UTF8Encoding.GetBytes((ipAddress + userAgent).ToLowerInvariant()));

                await DB.ProGetLicensingViolations_RecordViolationAsync(this.Feed.FeedId, null, ipUserHash, null, ipAddress, userAgent);
            }
            catch (Exception ex)
            {
                LogSink.LogError(this.Feed, "Unhandled exception recording license violation: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// No check is made here; denials reach the client only through the
        /// SecuredTaskDeniedException catch in ProcessRequestAsync.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }

    /// <summary>
    /// Answers requests whose feed is missing (Feed is null) or whose type does not fit the
    /// endpoint.
    /// </summary>
    private sealed class InvalidFeedRequestHandler : IHttpAsyncHandler, IPrivilegesValidator
    {
        private Feed Feed { get; }
        private string FeedName { get; }
        private FeedType? Type { get; }

        public InvalidFeedRequestHandler(Feed feed, string feedName, FeedType? type)
        {
            this.Feed = feed;
            this.FeedName = feedName;
            this.Type = type;
        }

        /// <summary>
        /// The checks run in order. First comes a missing feed whose name has no letters or digits.
        /// An empty name such as from "/npm//x" qualifies, since All is true on an empty string.
        /// Next, a missing feed for a user who may view all feeds gets 404. A type mismatch on a
        /// feed the user may view gets 400. Everything else becomes 401 or 403.
        /// </summary>
        public Task ProcessRequestAsync(AhHttpContext context)
        {
            try
            {
                if (this.Feed == null)
                {
                    // try to detect requests to non-ProGet repos that fail to use a trailing slash
                    if (this.FeedName.All(c => !char.IsLetterOrDigit(c)))
                    {
                        this.WriteError(context, System.Net.HttpStatusCode.Forbidden, "The requested feed does not exist, and its name was entirely made of non-alphanumeric characters. Some feed clients require a trailing slash on the feed endpoint URL.");
                        return Task.CompletedTask;
                    }
                }

                if (this.Feed == null)
                {
                    // Only users authorized to view feeds without a specific feed id learn that
                    // the feed does not exist. Others get the same 401/403 as an unauthorized
                    // request.
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeeds, null))
                    {
                        this.WriteError(context, System.Net.HttpStatusCode.NotFound, "There is no feed with that name in ProGet.");
                        return Task.CompletedTask;
                    }
                }

                if (this.Feed != null && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeeds, this.Feed.FeedId))
                {
                    if (this.Type != null)
                    {
                        if (this.Feed.FeedType != this.Type.Value)
                        {
                            this.WriteError(context, System.Net.HttpStatusCode.BadRequest, $"The feed named '{this.FeedName}' is a {this.Feed.FeedType} feed, and cannot be accessed through this endpoint, which expects a {this.Type.Value} feed.");
                            return Task.CompletedTask;
                        }
                    }

                }

                // Anonymous users get 401 with a Basic challenge; authenticated users get 403. The
                // message text comes from a SecuredTaskDeniedException for ViewFeeds.
                if (WebUserContext.IsAnonymous)
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + this.FeedName + "\"");

                this.WriteError(
                    context,
                    WebUserContext.IsAnonymous ? System.Net.HttpStatusCode.Unauthorized : System.Net.HttpStatusCode.Forbidden,
                    new SecuredTaskDeniedException(ProGetSecuredTask.ViewFeeds, ((IUserDirectoryPrincipal)WebUserContext.UserInfo).Name).Message
                );
                return Task.CompletedTask;
            }
            finally
            {
                // Disposes the feed when one was loaded, matching FeedRequestHandler's cleanup.
                this.Feed?.Dispose();
            }
        }
        /// <summary>
        /// Status and text/plain content type are set first. When the endpoint's type has a
        /// registered handler, that handler formats the error from an HttpException carrying the
        /// same code. The universal endpoint, whose Type is null, gets the plain message.
        /// </summary>
        private void WriteError(AhHttpContext context, System.Net.HttpStatusCode code, string message)
        {
            context.Response.StatusCode = (int)code;
            context.Response.ContentType = "text/plain";

            IFeedHandler handler;
            if (this.Type != null && FeedRequestHandler.FeedHandlers.TryGetValue(this.Type.Value, out handler))
            {
                handler.HandleError(
                    context,
                    new HttpException((int)code, message)
                );
            }
            else
            {
                context.Response.Write(message);
            }
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
