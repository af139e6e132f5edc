/*
 * Dispatches the NuGet package API. ProcessRequestAsync checks the license and parses the URL
 * through RequestData.Parse, with per-method rules for whether an ID and a version are required.
 * It then hands off to the GET, PUT or DELETE handler and turns exceptions into HTTP statuses. A
 * HandlerException carries its own status, and any other exception becomes 500. The shared helpers
 * here (AuthenticateUser, WriteError, CreateWritableCopy and StripSymbolRegex) are used by the
 * handler parts of this partial class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    internal static partial class NuGetApi
    {
        private const string RootUrl = "/api/v2/package";
        /// <summary>
        /// The same header carries either the feed's own API key or a username:password pair.
        /// </summary>
        private const string ApiKeyHeader = "X-NUGET-APIKEY";

        public static async Task ProcessRequestAsync(HttpContext context)
        {
            try
            {
                if (!WUtil.Licensing.Current.IsValid)
                {
                    throw new HandlerException(HttpStatusCode.ServiceUnavailable, "The license key is invalid.");
                }

                // GET needs an ID but no version (no version means latest); PUT needs neither,
                // because the package comes from the body; DELETE needs both.
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                        await GetHandler.ProcessGetRequestAsync(context, RequestData.Parse(context, true, false));
                        break;
                    case "PUT":
                        await PutHandler.ProcessPutRequestAsync(context, RequestData.Parse(context, false, false));
                        break;
                    case "DELETE":
                        await DeleteHandler.ProcessDeleteRequestAsync(context, RequestData.Parse(context, true, true));
                        break;
                    default:
                        // An unsupported method gets 400 directly rather than through an
                        // exception, so it is not logged.
                        context.Response.StatusCode = 400;
                        context.Response.StatusDescription = "Only GET, PUT, and DELETE are supported.";
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // Rethrown before the general catch so that thread aborts are not logged or
                // rewritten into 500 responses.
                throw;
            }
            catch (HandlerException ex)
            {
                Logger.Log(MessageLevel.Warning, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex.Message}", "NuGet API", ex.StackTrace);

                // Discards any partial output, so the client sees only the status, with the
                // message passed through GetSafeStatusDescription.
                context.Response.Clear();
                context.Response.ClearHeaders();

                context.Response.StatusCode = (int)ex.StatusCode;
                context.Response.StatusDescription = WUtil.GetSafeStatusDescription("There was an error processing the request: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Warning, $"An error occurred processing a {context.Request.HttpMethod} request to {context.Request.Url}: {ex.Message}", "NuGet API", ex.StackTrace);

                context.Response.Clear();
                context.Response.ClearHeaders();

                // Exceptions not raised as HandlerException all become 500.
                context.Response.StatusCode = 500;
                context.Response.StatusDescription = WUtil.GetSafeStatusDescription("There was an error processing the request: " + ex.Message);
            }
        }

        /// <summary>
        /// Works in three cases. If the feed has an API key, the header must equal it exactly,
        /// compared ordinally and case-sensitively. If it has none and integrated authentication is
        /// off, the header must be a valid username:password pair. Otherwise nothing is checked,
        /// and the request keeps whatever identity it already has.
        /// </summary>
        private static void AuthenticateUser(HttpContext context, RequestData urlData)
        {
            string expectedApiKey = urlData.Feed.APIKey_Text;
            if (!string.IsNullOrEmpty(expectedApiKey))
            {
                var apiKey = urlData.ApiKey;
                if (expectedApiKey != apiKey)
                {
                    throw new HandlerException(HttpStatusCode.Forbidden, "Invalid API key.");
                }
            }
            else if (!ProGetConfig.Web.IntegratedAuthenticationEnabled)
            {
                // use the API key instead
                var parts = (context.Request.Headers[ApiKeyHeader] ?? string.Empty).Split(new[] { ':' }, 2);
                // A missing header becomes an empty string, which splits into one part and is
                // rejected. Splitting at the first colon only lets passwords contain colons, e.g.
                // "bob:a:b" gives user bob and password "a:b".
                if (parts.Length != 2)
                {
                    throw new HandlerException(HttpStatusCode.Forbidden, "API Key not set; must specify username:password as API Key.");
                }

                if (Security.WebUserContext.CurrentUserDirectory.TryGetAndValidateUser(parts[0], parts[1]) == null)
                {
                    throw new HandlerException(HttpStatusCode.Forbidden, "Invalid user name or password.");
                }
                else
                {
                    // Replaces the request principal with the validated name (no roles) and stores
                    // that user's info as a per-request context item.
                    context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(parts[0]), new string[0]);
                    context.Items["Privobex.ProGet.WebApplication.Security.WebUserContext.CurrentUserInfo"] = Security.WebUserContext.CurrentUserDirectory.TryGetUser(parts[0]);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteError(HttpContext context, int statusCode, string message)
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = WUtil.GetSafeStatusDescription(message);
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }

        /// <summary>
        /// Copies from the stream's current position, so callers rewind first; the copy is returned
        /// rewound to 0.
        /// </summary>
        private static Stream CreateWritableCopy(Stream stream)
        {
            var copy = TemporaryStream.Create(stream.Length);
            stream.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Carries the HTTP status that ProcessRequestAsync applies when it catches this exception.
        /// </summary>
        private sealed class HandlerException : Exception
        {
            public HandlerException(HttpStatusCode statusCode, string message)
                : base(message)
            {
                this.StatusCode = statusCode;
            }

            public HttpStatusCode StatusCode { get; }
        }

        /// <summary>
        /// Built only through Parse, which fills every property at once.
        /// </summary>
        private sealed class RequestData
        {
            private RequestData()
            {
            }

            public Data.Tables.NuGetFeeds_Extended Feed { get; private set; }
            public string PackageId { get; private set; }
            public NuGetVersion PackageVersion { get; private set; }
            public string ApiKey { get; private set; }

            /// <summary>
            /// Matches /nuget/{feed}/package/{id}/{version} with the ID, the version and a trailing
            /// slash optional, e.g. /nuget/Main/package/Foo/1.0.0 gives 1=Main, 2=Foo, 3=1.0.0;
            /// UrlRegex2 is the same pattern without the package segment.
            /// </summary>
            private static readonly LazyRegex UrlRegex1 = new LazyRegex(@"^/nuget/(?<1>[^/]+)/package(/(?<2>([^/]+))(/(?<3>[^/]+))?)?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static readonly LazyRegex UrlRegex2 = new LazyRegex(@"^/nuget/(?<1>[^/]+)(/(?<2>([^/]+))(/(?<3>[^/]+))?)?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            public static RequestData Parse(HttpContext context, bool idRequired, bool versionRequired)
            {
                // UrlRegex1 is tried first because UrlRegex2 would also match
                // /nuget/Main/package/Foo and read "package" as the ID and "Foo" as the version.
                var map = UrlRegex1.Match(context.Request.Url.AbsolutePath);
                if (!map.Success)
                {
                    map = UrlRegex2.Match(context.Request.Url.AbsolutePath);
                }

                var associationGroup = map.Groups[1];
                // If neither pattern matched, group 1 reports no success, so the request is
                // rejected as having no feed.
                if (!associationGroup.Success)
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Package feed was not specified.");
                }

                var feed = DB.Feeds_GetNuGetFeed(null, HttpUtility.UrlDecode(associationGroup.Value)).NuGetFeeds_Extended.FirstOrDefault();
                if (feed == null)
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Invalid feed name was specified.");
                }
                // Only an explicit false disables the feed.
                if (feed.Active_Indicator == false)
                {
                    throw new HandlerException(HttpStatusCode.Forbidden, "Feed has been disabled.");
                }

                string packageId = null;
                NuGetVersion packageVersion = null;

                // An optional segment that did not match reports Success as false and counts as
                // absent.
                var idGroup = map.Groups.Count > 1 ? map.Groups[2] : null;

                if (idRequired)
                {
                    if (idGroup == null || !idGroup.Success)
                    {
                        throw new HandlerException(HttpStatusCode.BadRequest, "Package ID was not specified.");
                    }
                }

                if (idGroup != null && idGroup.Success)
                {
                    packageId = idGroup.Value;
                }

                var versionGroup = map.Groups.Count > 2 ? map.Groups[3] : null;

                if (versionRequired)
                {
                    if (versionGroup == null || !versionGroup.Success)
                    {
                        throw new HandlerException(HttpStatusCode.BadRequest, "Package version was not specified.");
                    }
                }

                if (versionGroup != null && versionGroup.Success)
                {
                    // The version is URL-decoded before parsing; a null result means the text was
                    // not a valid version, and that is answered with 400.
                    packageVersion = NuGetVersion.TryParse(HttpUtility.UrlDecode(versionGroup.Value));
                    if (packageVersion == null)
                    {
                        throw new HandlerException(HttpStatusCode.BadRequest, "Invalid package version was specified.");
                    }
                }

                return new RequestData
                {
                    Feed = feed,
                    PackageId = packageId,
                    PackageVersion = packageVersion,
                    ApiKey = context.Request.Headers[ApiKeyHeader]
                };
            }
        }

        /// <summary>
        /// Matches, case-insensitively, any entry under a root src/ folder or any .pdb under lib/,
        /// e.g. lib/net45/Foo.pdb matches, while lib/net45/Foo.dll and tools/Foo.pdb do not.
        /// </summary>
        private static readonly LazyRegex StripSymbolRegex = new LazyRegex(@"^((src/.*$)|(lib/.*\.pdb$))", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
