/*
 * Serves a Bower package registry over HTTP, one feed per URL. ProcessRequest wraps
 * ProcessRequestInternal and turns a BowerException into its own status code and any other
 * exception into a 500, each with an HTML-encoded message as the body. ProcessRequestInternal
 * reads the feed and package path from the URL and may sign the caller in from a Basic
 * Authorization header. It then checks the feed permission for the HTTP method. GET lists,
 * searches or looks up packages as JSON, and POST registers a name/url pair. All the JSON writers
 * go through WriteSinglePackage, so every package object has the same three properties.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Bower
{
    /// <summary>
    /// Exception that carries the HTTP status code ProcessRequest sends back; its message becomes
    /// the HTML-encoded response body.
    /// </summary>
    internal sealed class BowerException : Exception
    {
        public BowerException(int statusCode, string message)
            : base(message)
        {
            this.StatusCode = statusCode;
        }

        /// <summary>
        /// Overload that casts the enum to its numeric code, so HttpStatusCode.NotFound becomes
        /// 404.
        /// </summary>
        public BowerException(HttpStatusCode statusCode, string message)
            : this((int)statusCode, message)
        {
        }

        public int StatusCode { get; private set; }
    }

    [RegexUrl("/bower/", @"(?>[^/]+.*)")]
    internal sealed class BowerHandler : IHttpHandler
    {
        /// <summary>
        /// Group 1 is the feed name, group 2 is the optional "/packages" suffix, and group 3 is
        /// whatever follows "/packages/". For "/bower/MyFeed/packages/search/jq" this gives feed
        /// "MyFeed" and package path "search/jq". "/bower/MyFeed" matches with no group 2.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/bower/(?<1>[^/]+)(?<2>/packages(/(?<3>.*))?)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Instances hold no state, because every other member is static, so one handler can serve
        /// many requests.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                ProcessRequestInternal(context);
            }
            catch (BowerException ex)
            {
                // Clear discards anything already buffered, so a half-written JSON array is not
                // sent ahead of the error text.
                context.Response.Clear();
                context.Response.ContentType = "text/html";
                context.Response.StatusCode = ex.StatusCode;
                context.Response.Output.Write(HttpUtility.HtmlEncode(ex.Message));
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that the general catch below does not turn an aborted request thread
                // into a 500 response.
                throw;
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.ContentType = "text/html";
                context.Response.StatusCode = 500;
                context.Response.Output.Write(HttpUtility.HtmlEncode(ex.Message));
            }
        }

        private static void ProcessRequestInternal(HttpContext context)
        {
            string username;
            string password;

            var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
            if (!match.Success)
                throw new BowerException(HttpStatusCode.BadRequest, "Invalid request URL.");

            // The feed name is percent-decoded, so "My%20Feed" looks up "My Feed".
            string feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            // A bare feed URL without "/packages" is redirected to the feed's browse page instead
            // of being answered by the API.
            if (!match.Groups[2].Success)
            {
                context.Response.RedirectAndCompleteRequest(BrowseFeedPage.BuildUrl(feedName));
                return;
            }

            // An empty package path, as in "/bower/MyFeed/packages" or ".../packages/", selects
            // the full package list below.
            string packageName = Uri.UnescapeDataString(match.Groups[3].Value ?? string.Empty);
            var feed = DB.Feeds_GetFeed(null, feedName);

            // A missing feed and a non-Bower feed both end in 404 before any credentials are
            // examined.
            if (feed == null || feed.FeedType_Name != FeedTypes.Bower)
                throw new BowerException(HttpStatusCode.NotFound, "Feed not found or is not a Bower feed type.");

            // Header credentials are read only when integrated authentication is off; otherwise
            // the header is ignored here. This block runs before ValidateTasks, so the identity it
            // sets is in place for the permission check.
            if (!ProGetConfig.Web.IntegratedAuthenticationEnabled && !string.IsNullOrWhiteSpace(context.Request.Headers["Authorization"]))
            {
                string authorization = (context.Request.Headers["Authorization"] ?? string.Empty).Trim();

                if (authorization.StartsWith("basic ", StringComparison.OrdinalIgnoreCase))
                {
                    string basicAuthString = authorization.Substring(6).Trim();

                    if (!string.IsNullOrEmpty(basicAuthString))
                    {
                        // A value that is not valid Base64 makes FromBase64String throw, and the
                        // general catch turns that into a 500.
                        byte[] bytes = Convert.FromBase64String(basicAuthString);
                        // Splitting at the first colon only lets the password keep its colons:
                        // "ann:a:b" gives user "ann" and password "a:b". A decoded value with no
                        // colon yields one element and is skipped, so the request stays
                        // unauthenticated.
                        string[] credentials = Encoding.UTF8.GetString(bytes).Split(new[] { ':' }, 2);
                        if (credentials.Length > 1)
                        {
                            username = credentials[0];
                            password = credentials[1];
                            var info = WebUserContext.CurrentUserDirectory.TryGetAndValidateUser(username, password);

                            // Wrong credentials are rejected with 403 here instead of falling back
                            // to anonymous access.
                            if (info == null)
                                throw new BowerException(HttpStatusCode.Forbidden, "Invalid user name or password.");

                            // we're OK, cache for this request
                            context.User = new GenericPrincipal(new GenericIdentity(username), new string[0]);
                            // Stores the directory's user record in the per-request Items
                            // dictionary under this fixed key, next to the principal set above.
                            context.Items["Privobex.ProGet.WebApplication.Security.WebUserContext.CurrentUserInfo"] = WebUserContext.CurrentUserDirectory.TryGetUser(username);
                        }
                    }
                }
            }

            if (context.Request.HttpMethod == "GET")
            {
                // Every kind of read (full list, search or single package) needs the download
                // permission on this feed.
                ValidateTasks(feed.Feed_Id, SecuredTask.Feeds_DownloadPackages);

                if (string.IsNullOrEmpty(packageName))
                {
                    WriteAllPackages(feed, context);
                }
                else if (packageName.StartsWith("search/", StringComparison.OrdinalIgnoreCase) && packageName.Length > "search/".Length)
                {
                    string searchTerm = packageName.Substring("search/".Length);
                    WriteSearchResults(feed, context, searchTerm);
                }
                else
                {
                    WritePackage(feed, packageName, context);
                }
            }
            else if (context.Request.HttpMethod == "POST")
            {
                // Registering a package needs the manage permission, and it is checked before the
                // form is read.
                ValidateTasks(feed.Feed_Id, SecuredTask.Feeds_ManagePackages);

                if (!string.IsNullOrEmpty(packageName))
                    throw new BowerException(HttpStatusCode.BadRequest, "Package name cannot be specified in URL for a POST.");

                string name = context.Request.Form["name"];
                string url = context.Request.Form["url"];

                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
                    throw new BowerException(HttpStatusCode.BadRequest, "Fields \"name\" and \"url\" are required.");

                // Creates the package, or updates the existing one with the same name in this
                // feed, and answers 201 in both cases.
                DB.BowerPackages_CreateOrUpdatePackage(feed.Feed_Id, name, url);
                context.Response.StatusCode = (int)HttpStatusCode.Created;
                context.Response.ContentType = "text/html";
                context.Response.Output.Write("Package registered.");
            }
            else
            {
                // Any other method, including HEAD and PUT, is answered with 400.
                throw new BowerException(HttpStatusCode.BadRequest, "This service only accepts GET and POST request types.");
            }
        }

        private static void WriteSearchResults(Data.Tables.Feeds feed, HttpContext context, string searchTerm)
        {
            // The body is one JSON array of package objects, such as
            // [{"name":"jquery","url":"...","hits":5}].
            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(context.Response.Output))
            using (var bowerFeed = new BowerFeed(feed))
            {
                writer.WriteStartArray();
                foreach (var package in bowerFeed.Search(searchTerm, null))
                {
                    WriteSinglePackage(writer, package);
                }
                writer.WriteEndArray();
            }
        }

        private static void WriteAllPackages(Data.Tables.Feeds feed, HttpContext context)
        {
            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(context.Response.Output))
            using (var bowerFeed = new BowerFeed(feed))
            {
                writer.WriteStartArray();
                // The full list comes from the feed's popular-packages query, with null passed as
                // its only argument.
                foreach (var package in bowerFeed.GetPopularPackages(null))
                {
                    WriteSinglePackage(writer, package);
                }
                writer.WriteEndArray();
            }
        }

        private static void WritePackage(Data.Tables.Feeds feed, string packageName, HttpContext context)
        {
            using (var bowerFeed = new BowerFeed(feed))
            {
                var package = bowerFeed.TryGetPackage(packageName);

                // An unknown package gets 404 with an empty body; the content type is set only
                // once a package is found.
                if (package == null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                context.Response.ContentType = "application/json";

                using (var writer = new JsonTextWriter(context.Response.Output))
                {
                    WriteSinglePackage(writer, package);
                }
            }
        }

        /// <summary>
        /// Writes one object with the properties name, url and hits; url comes from the package's
        /// RepositoryUrl.
        /// </summary>
        private static void WriteSinglePackage(JsonTextWriter jsonWriter, BowerPackage package)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("name"); jsonWriter.WriteValue(package.Name);
            jsonWriter.WritePropertyName("url"); jsonWriter.WriteValue(package.RepositoryUrl);
            jsonWriter.WritePropertyName("hits"); jsonWriter.WriteValue(package.Hits);
            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Checks each task in order and throws on the first one the current user lacks. It gives
        /// 401 when there is no user context or the user is anonymous, so the client can retry with
        /// credentials. Otherwise it gives 403 naming the account and the task.
        /// </summary>
        private static void ValidateTasks(int feedId, params SecuredTask[] tasks)
        {
            foreach (var task in tasks)
            {
                if (!WebUserContext.IsAuthorizedForTask(task, feedId))
                {
                    if (!WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
                        throw new BowerException(HttpStatusCode.Unauthorized, "You must supply credentials to perform this action.");
                    else
                        throw new BowerException(HttpStatusCode.Forbidden, string.Format("The current user account ({0}) cannot perform the {1} task.", WebUserContext.UserInfo.Name, task.ToString()));
                }
            }
        }
    }
}
