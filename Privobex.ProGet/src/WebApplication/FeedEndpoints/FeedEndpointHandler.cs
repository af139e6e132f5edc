/*
 * Routes feed API requests by URL path. A few handlers that own their URL prefix are checked
 * first. Otherwise the path is matched against a table of per-type prefixes, the next segment is
 * unescaped and looked up as a feed name, and the rest becomes the relative URL for that feed
 * type's handler. A found, type-compatible feed goes to FeedRequestHandler, which picks the
 * per-type IFeedHandler, records free-connector licensing violations and turns exceptions into
 * status codes. Anything else goes to InvalidFeedRequestHandler, which answers with a 400, 401,
 * 403 or 404 error. The same prefix matching decides whether a path may skip integrated
 * authentication.
 */
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers;
using Privobex.ProGet.WebApplication.FeedEndpoints.Terraform;
using Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;
using Privobex.ProGet.WebApplication.FeedEndpoints.Composer;
using Privobex.ProGet.Feeds;
using Privobex.Web.PageFree;
using System.Collections.Frozen;
using Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;
using Privobex.ProGet.WebApplication.FeedEndpoints.Npm;
using Privobex.ProGet.WebApplication.FeedEndpoints.Bower;
using Privobex.ProGet.WebApplication.FeedEndpoints.Maven;
using Privobex.ProGet.WebApplication.FeedEndpoints.Universal;
using Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;
using Privobex.ProGet.WebApplication.FeedEndpoints.Vsix;
using Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;
using Privobex.ProGet.WebApplication.FeedEndpoints.Assets;
using Privobex.ProGet.WebApplication.FeedEndpoints.Helm;
using Privobex.ProGet.WebApplication.FeedEndpoints.Rpm;
using Privobex.ProGet.WebApplication.FeedEndpoints.Conda;
using Privobex.ProGet.WebApplication.FeedEndpoints.Debian2;
using Privobex.ProGet.WebApplication.FeedEndpoints.Apk;
using Privobex.ProGet.WebApplication.FeedEndpoints.Cran;
using Privobex.ProGet.WebApplication.FeedEndpoints.Pub;
using Privobex.ProGet.WebApplication.FeedEndpoints.Conan;
using Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;
using System.Security.Cryptography;
using Privobex.ProGet.Data;
using System.Net;

namespace Privobex.ProGet.WebApplication.FeedEndpoints;

/// <summary>
/// Holds only static tables; all per-request state lives in the nested handler instances that
/// GetHttpHandler returns.
/// </summary>
internal sealed class FeedEndpointHandler : Handler
{
    /// <summary>
    /// Checked before feedUrlPatterns in GetHttpHandler; a matching shared instance is itself
    /// returned as the request handler, so these requests skip the feed-name lookup and
    /// FeedRequestHandler entirely.
    /// </summary>
    private static readonly ICanonicalFeedHandler[] CanonicalFeedHandlers =
    [
        TerraformFeedHandler.Instance,
        CargoFeedHandler.Instance,
        ComposerFeedHandler.Instance
    ];

    /// <summary>
    /// Searched in array order by GetMatch and the first StartsWith match wins, so "/maven2/"
    /// always yields the FeedType.Maven entry; the null FeedType marks "/endpoints/", which accepts
    /// a feed of any type.
    /// </summary>
    private static readonly (FeedType? FeedType, string Pattern)[] feedUrlPatterns =
    [
        (FeedType: null, "/endpoints/"), // explicitly typed endpoints
        (FeedType: FeedType.NuGet, "/nuget/"),
        (FeedType: FeedType.Npm, "/npm/"),
        (FeedType: FeedType.Bower, "/bower/"),
        (FeedType: FeedType.Maven, "/maven2/"),
        (FeedType: FeedType.Maven2, "/maven2/"),
        (FeedType: FeedType.RubyGems, "/rubygems/"),
        (FeedType: FeedType.Universal, "/upack/"),
        (FeedType: FeedType.Vsix, "/vsix/"),
        (FeedType: FeedType.Pypi, "/pypi/"),
        (FeedType: FeedType.Helm, "/helm/"),
        (FeedType: FeedType.Rpm, "/rpm/"),
        (FeedType: FeedType.Conda, "/conda/"),
        (FeedType: FeedType.Debian2, "/debian/"),
        (FeedType: FeedType.Apk, "/apk/"),
        (FeedType: FeedType.Cran, "/cran/"),
        (FeedType: FeedType.Pub, "/pub/"),
        (FeedType: FeedType.Conan, "/conan/"),
    ];

    /// <summary>
    /// Determines whether the specified incoming URL path maps to a feed that should bypass Integrated Authentication.
    /// </summary>
    /// <param name="urlPath">The incoming URL</param>
    public static bool ShouldBypassIntegratedAuthentication(string urlPath)
    {
        // Example: "/npm/feed/x" matches FeedType.Npm with length 5; a path under no listed prefix
        // gets null here and never bypasses.
        var match = GetMatch(urlPath);

        if (match == null)
            return false;

        // The types sent to FeedIdIgnored bypass only when the named feed's id is in the
        // configured bypass set; the types answering true bypass for every feed under their
        // prefix.
        return match.Value.FeedType switch
        {
            // generic API doesn't have a fixed feed type
            null => FeedIdIgnored(match.Value, urlPath),
            // these types can have feeds, so inspect the URL for the feed name
            FeedType.NuGet or FeedType.Chocolatey or FeedType.PowerShell or FeedType.Universal or FeedType.Vsix => FeedIdIgnored(match.Value, urlPath),
            FeedType.Debian2 or FeedType.Apk or FeedType.Cran or FeedType.Pub or FeedType.Cargo or FeedType.Composer or FeedType.Conan or FeedType.OpenVsx => true,
            FeedType.Npm or FeedType.Bower or FeedType.Maven or FeedType.Maven2 or FeedType.RubyGems or FeedType.Pypi or FeedType.Helm or FeedType.Rpm or FeedType.Conda  => true,
            _ => false
        };
    }

    /// <summary>
    /// Reads the feed-name segment after the matched prefix and reports whether that feed's id is
    /// in IntegratedAuthenticationBypass; an empty, blank or unknown name gives false.
    /// </summary>
    private static bool FeedIdIgnored((FeedType? FeedType, int Length) match, string url)
    {
        // Example: "/nuget/My%20Feed/v3/index.json" with Length 7 leaves
        // "My%20Feed/v3/index.json".
        url = url.Substring(match.Length);
        var slash = url.IndexOf('/');
        // Only an empty remainder returns here; a remainder starting with '/' yields an empty
        // name, which the blank check below rejects.
        if (slash <= 0 && string.IsNullOrEmpty(url))
            return false;

        // With no slash the whole remainder is the name; in the example "My%20Feed" unescapes to
        // "My Feed".
        var feedName = Uri.UnescapeDataString(slash >= 0 ? url.Substring(0, slash) : url);
        if (string.IsNullOrWhiteSpace(feedName))
            return false;

        var feed = FeedCache.GetFeed(feedName);
        if (feed == null)
            return false;

        return ProGetConfig.Web.IntegratedAuthenticationBypass.Contains(feed.Feed_Id);
    }

    /// <summary>
    /// Returns the IHttpHandler that will take the request's URL and inspect it to
    /// determine which feed handler will take over. If it can't be determined, or
    /// an invalid request is passed, an InvalidFeedRequestHandler is created instead
    /// that will write a relevant error response.
    /// </summary>
    /// <param name="args">The handler arguments containing the HTTP request.</param>
    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        // The prefixes are matched against the path as it stands, and only the feed-name segment
        // is unescaped below.
        var url = args.Context.Request.Url.AbsolutePath;

        foreach (var handler in CanonicalFeedHandlers)
        {
            // Case-insensitive; the same shared instance serves every request under its prefix.
            if (url.StartsWith(handler.FeedUrlPattern, StringComparison.OrdinalIgnoreCase))
                return handler;
        }

        var match = GetMatch(url);

        // A path under no known prefix gets null rather than an error handler.
        if (match == null)
            return null;

        // Same name parsing as FeedIdIgnored: "/npm/" with nothing after it returns null, while
        // "/npm//x" reaches the lookup with an empty feed name.
        url = url.Substring(match.Value.Length);
        int index = url.IndexOf('/');
        if ((index <= 0) && string.IsNullOrEmpty(url))
            return null;

        var feedName = Uri.UnescapeDataString((index >= 0) ? url.Substring(0, index) : url);

        // A null feed is not rejected here, so InvalidFeedRequestHandler can choose among the
        // not-found, forbidden and challenge responses.
        var feed = Feed.GetFeedOrNull(feedName);
        // "/endpoints/" accepts any feed type, and typed prefixes need IsCompatibleFeedType. The
        // relative URL is what follows the name with leading slashes trimmed, so
        // "feed/v3/index.json" gives "v3/index.json" and a name with no slash after it gives an
        // empty string.
        if (feed is not null && (match.Value.FeedType is null || IsCompatibleFeedType(match.Value.FeedType.Value, feed.FeedType)))
            return new FeedRequestHandler(feed, (index > 0) ? url.Substring(index).TrimStart(['/']) : string.Empty);

        // The feed passed here may be null or of the wrong type; InvalidFeedRequestHandler
        // disposes it after writing the error.
        return new InvalidFeedRequestHandler(feed, feedName, match.Value.FeedType);
    }

    /// <summary>
    /// Determines whether the specified URL path is one of the URL patterns associated with a feed type.
    /// </summary>
    /// <param name="url">URL path.</param>
    /// <returns>If match found and it is a feed type return a pair of a feed type and feed url length, <see langword="null"/> otherwise.</returns>
    private static (FeedType? FeedType, int Length)? GetMatch(string url)
    {
        // The returned Length is the prefix length, so callers can cut exactly the matched prefix
        // off the path.
        foreach (var (FeedType, Pattern) in feedUrlPatterns)
        {
            if (url.StartsWith(Pattern, StringComparison.OrdinalIgnoreCase))
                return (FeedType, Pattern.Length);
        }

        return null;
    }

    /// <summary>
    /// Default, Chocolatey and PowerShell feeds are served only by the NuGet URL type, and both
    /// Maven types only by the Maven entry (the one GetMatch yields for "/maven2/"). Every other
    /// type is served only by its own URL type, so a Chocolatey feed passes under "/nuget/" but is
    /// refused under "/npm/".
    /// </summary>
    private static bool IsCompatibleFeedType(FeedType urlType, FeedType feedType)
    {
        return feedType switch
        {
            FeedType.Default or FeedType.Chocolatey or FeedType.PowerShell => urlType == FeedType.NuGet,
            FeedType.Maven or FeedType.Maven2 => urlType == FeedType.Maven,
            _ => urlType == feedType
        };
    }

    /// <summary>
    /// Left out of the request pipeline's licence redirect: each feed's handler answers an invalid
    /// licence itself with a 503 its client can read.
    /// </summary>
    [WriteExceptionsAsText, Privobex.Licensing.LicenseNotRequired]
    private sealed class FeedRequestHandler : IHttpAsyncHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Per-type singletons shared by all requests, with several types mapped to one instance.
        /// InvalidFeedRequestHandler.WriteError also reads this table, so errors for a known URL
        /// type go through that type's HandleError. Types without an entry reach the
        /// NotSupportedException branch of ProcessRequestAsync.
        /// </summary>
        internal static readonly FrozenDictionary<FeedType, IFeedHandler> FeedHandlers = new Dictionary<FeedType, IFeedHandler>(Enum.GetValues(typeof(FeedType)).Length)
        {
            [FeedType.NuGet] = NuGetFeedHandler.Instance,
            [FeedType.Chocolatey] = NuGetFeedHandler.Instance,
            [FeedType.Default] = NuGetFeedHandler.Instance,
            [FeedType.Npm] = NpmHandler.Instance,
            [FeedType.Bower] = BowerFeedHandler.Instance,
            [FeedType.Maven] = MavenFeedHandler.Instance,
            [FeedType.Maven2] = MavenFeedHandler.Instance,
            [FeedType.Universal] = UPackFeedHandler.Instance,
            [FeedType.PowerShell] = NuGetFeedHandler.Instance,
            [FeedType.RubyGems] = RubyGemsHandler.Instance,
            [FeedType.Vsix] = VsixFeedHandler.Instance,
            [FeedType.Pypi] = PypiHandler.Instance,
            [FeedType.Asset] = AssetFeedHandler.Instance,
            [FeedType.Helm] = HelmFeedHandler.Instance,
            [FeedType.Rpm] = RpmFeedHandler.Instance,
            [FeedType.Conda] = CondaFeedHandler.Instance,
            [FeedType.Debian2] = Debian2FeedHandler.Instance,
            [FeedType.Apk] = ApkFeedHandler.Instance,
            [FeedType.Cran] = CranFeedHandler.Instance,
            [FeedType.Pub] = PubFeedHandler.Instance,
            [FeedType.Conan] = ConanFeedHandler.Instance,
            [FeedType.OpenVsx] = OpenVsxFeedHandler.Instance, 
        }.ToFrozenDictionary();

        public Feed Feed { get; }
        public string RelativeUrl { get; }

        public FeedRequestHandler(Feed feed, string relativeUrl)
        {
            this.Feed = feed;
            this.RelativeUrl = relativeUrl;
        }

        /// <summary>
        /// Dispatches to the feed type's handler and maps failures to status codes. An access
        /// denial gives 401 with a Basic challenge for anonymous users, or 403 otherwise. An
        /// HttpException keeps its own code, cancellation writes nothing, and any other exception
        /// gives 500. Once inside the try, the feed is disposed in finally whatever the outcome.
        /// </summary>
        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            // Answers 503 before any handler lookup or licence check.
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                context.Response.StatusCode = 503;
                context.Response.Write("API is currently disabled.");
                return;
            }

            // Declared outside the try so the catch blocks can let the type's handler write the
            // error body; it stays null when the type has no entry, and HandleError is then
            // skipped.
            IFeedHandler handler = null;

            try
            {
                if (FeedHandlers.TryGetValue(this.Feed.FeedType, out handler))
                {
                    // A request with a non-empty free-connector header from a non-local client is
                    // flagged with a response header and recorded, but still served. This applies
                    // only when the licence neither includes free connectors nor marks this
                    // instance as an edge node.
                    if (!string.IsNullOrEmpty(context.Request.Headers["X-ProGet-Free"])
                        && !context.Request.IsLocal
                        && !LicensingInformation.IsFreeConnectorsInclused
                        && !LicensingInformation.IsEdgeNode
                    )
                    {
                        context.Response.AppendHeader("X-ProGet-NoFreeConnectors", "1");
                        await RecordIncomingLicensingViolationAsync(context.Request.GetClientIPAddress(), context.Request.UserAgent);
                    }

                    await handler.ProcessRequestAsync(context, this.Feed, this.RelativeUrl);
                }
                else if(LicensingInformation.IsEdgeNode && context.Request.HttpMethod is not ("GET" or "HEAD"))
                {
                    // Reached only when the feed type has no handler. On an edge node, methods
                    // other than GET or HEAD get 403; all other requests fall to the
                    // NotSupportedException below, which the general catch turns into a 500.
                    context.Response.StatusCode = 403;
                    context.Response.Write("Changes are not allowed on a read-only edge node instance.");
                    return;
                }
                else
                {
                    throw new NotSupportedException("This feed type does not have an API endpoint.");
                }
            }
            catch (SecuredTaskDeniedException sdex)
            {
                try
                {
                    // Headers and body already produced by the handler are dropped, so only the
                    // error status and body remain.
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();

                    if (WebUserContext.IsAnonymous)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + this.Feed.FeedName + "\"");
                    }
                    else
                    {
                        // Only the authenticated 403 case is logged; the anonymous 401 challenge
                        // is not.
                        WUtil.LogFeedException(403, this.Feed, context, sdex);
                        context.Response.StatusCode = 403;
                    }

                    // Any failure while clearing or writing the error is swallowed, leaving
                    // whatever status was already set.
                    handler?.HandleError(context, sdex);
                }
                catch
                {
                }
            }
            catch (HttpException httpEx)
            {
                if (httpEx.HttpCode != 401) // these are normal for feeds
                    WUtil.LogFeedException(httpEx.HttpCode, this.Feed, context, httpEx);

                try
                {
                    // Logged at Debug level, while unexpected exceptions below log at Error.
                    Logger.Log(MessageLevel.Debug, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {httpEx.Message}", "Web", httpEx.ToString(), httpEx);

                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                    context.Response.StatusCode = httpEx.HttpCode;

                    handler?.HandleError(context, httpEx);
                }
                catch
                {
                }
            }
            catch (OperationCanceledException)
            {
                // No status is set and no error body is written.
                Logger.Log(MessageLevel.Debug, $"Cancellation occurred while processing a {context.Request.HttpMethod} request to {context.Request.Url}.");
                return;
            }
            catch (Exception ex) when (ex is not ThreadAbortException)
            {
                // The filter keeps ThreadAbortException out of this catch, so it propagates
                // instead of becoming a 500.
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
                // Runs after the handler and any error handling, so this instance must not use
                // Feed afterwards.
                this.Feed.Dispose();
            }
        }

        /// <summary>
        /// Stores a SHA-256 of the lower-cased IP address joined directly to the user agent,
        /// alongside the raw values, so one client always produces the same lookup hash. Failures
        /// are logged on the feed and not rethrown, so the request is still served.
        /// </summary>
        private async Task RecordIncomingLicensingViolationAsync(string ipAddress, string userAgent)
        {
            try
            {
                var hash = PrivobexLib.UTF8Encoding.GetBytes((ipAddress + userAgent).ToLowerInvariant());
                hash = SHA256.HashData(hash);

                await DB.ProGetLicensingViolations_RecordViolationAsync(
                    Feed_Id: this.Feed.FeedId,
                    Connector_Id: null,
                    Lookup_Hash: hash,
                    ConnectedTo_Url: null,
                    ConnectedFrom_IP: ipAddress,
                    ConnectedFrom_UserAgent: userAgent
                );
            }
            catch (Exception ex)
            {
                this.Feed.LogError("Unhandled exception recording license violation: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// Performs no check at this stage; denials surface later as SecuredTaskDeniedException in
        /// ProcessRequestAsync.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }

    /// <summary>
    /// Answers requests whose feed was not found or whose type does not fit the URL, choosing the
    /// status from the feed and the user's rights.
    /// </summary>
    private sealed class InvalidFeedRequestHandler : IHttpAsyncHandler, IPrivilegesValidator
    {
        public InvalidFeedRequestHandler(Feed feed, string feedName, FeedType? type)
        {
            this.Feed = feed;
            this.FeedName = feedName;
            this.Type = type;
        }

        private Feed Feed { get; }
        private string FeedName { get; }
        private FeedType? Type { get; }

        public Task ProcessRequestAsync(AhHttpContext context)
        {
            try
            {
                // For clients that don't support trailing slashes, we'll reject the request if it's a malformed feed name (resulting in a 403).
                if (this.Feed == null &&  !this.FeedName.Any(char.IsLetterOrDigit))
                {
                    // Example: "/nuget/-" or an empty name with no such feed gets this 403 before
                    // any permission check.
                    this.WriteError(context, HttpStatusCode.Forbidden, "The requested feed does not exist, and its name was entirely made of non-alphanumeric characters. Some feed clients require a trailing slash on the feed endpoint URL.");
                }
                else if (this.Feed == null && WebUserContext.IsAuthorizedForTask(SecuredTasks.ManageFeedsGlobal, null))
                {
                    // Only users with global feed-management rights learn that a feed is missing;
                    // everyone else falls to the final branch, where a missing feed looks the same
                    // as a forbidden one.
                    this.WriteError(context, HttpStatusCode.NotFound, "There is no feed with that name in ProGet.");
                }
                else if (this.Feed != null && 
                    WebUserContext.IsAuthorizedForTask(SecuredTasks.ManageFeedsGlobal, this.Feed.FeedId) && 
                    this.Type.HasValue &&
                    this.Feed.FeedType != this.Type.Value
                )
                {
                    // A type mismatch is revealed only to users who can manage this feed. The
                    // types are compared exactly, so a Chocolatey feed under "/npm/" is reported
                    // as a Chocolatey feed where an Npm feed was expected.
                    this.WriteError(context, HttpStatusCode.BadRequest, $"The feed named '{this.FeedName}' is a {this.Feed.FeedType} feed, and cannot be accessed through this endpoint, which expects a {this.Type.Value} feed.");
                }
                else
                {
                    // Covers the remaining cases, such as an existing feed the user cannot manage
                    // or a missing feed for a user without global rights: anonymous users get 401
                    // with a Basic challenge, others get 403.
                    if (WebUserContext.IsAnonymous)
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + FeedName + "\"");

                    this.WriteError(context, WebUserContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden, new SecuredTaskDeniedException(SecuredTasks.ManageFeedsGlobal, WebUserContext.UserInfo.Name).Message);
                }
            }
            finally
            {
                // Feed may be null; when present it came from GetHttpHandler's lookup and is
                // disposed once the error is written.
                this.Feed?.Dispose();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the status and plain-text content type. If the URL type has a registered handler,
        /// that handler writes the body from an HttpException carrying the same code and message;
        /// otherwise the message is written directly.
        /// </summary>
        private void WriteError(AhHttpContext context, HttpStatusCode code, string message)
        {
            context.Response.StatusCode = (int)code;
            context.Response.ContentType = "text/plain";
            if (this.Type != null && FeedRequestHandler.FeedHandlers.TryGetValue(this.Type.Value, out var handler))
                handler.HandleError(context, new HttpException((Int32)code, message));
            else
                context.Response.Write(message);
        }
        /// <summary>
        /// Performs no check, since this handler only writes errors.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
