/*
 * Serves a Bower registry endpoint for one feed. A single regex parses URLs below "packages" and
 * the caller's feed access is checked. GET requests then list, search or look up packages, and
 * POST requests register a name-to-repository mapping. Every JSON reply goes through
 * WriteSinglePackage, so lists, searches and single lookups share one name/url/hits object shape.
 * The handler holds no per-request state, so one shared Instance can serve every request.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Privobex.Extensibility;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Bower
{
    internal sealed class BowerFeedHandler : FeedHandler<BowerFeed>
    {
        /// <summary>
        /// Matches "packages" alone or followed by a slash and any remainder, ignoring case, and
        /// group 1 holds the remainder. For example, "Packages/search/jq" gives "search/jq", while
        /// "packages" and "packages/" both leave group 1 empty. Anything else, such as "pkgs/x",
        /// fails the match.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new("^packages(/(?<1>.*))?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Shared instance. All request data arrives through method parameters.
        /// </summary>
        public static readonly BowerFeedHandler Instance = new();

        /// <summary>
        /// All work here is synchronous and the method is not async, so an HttpException thrown
        /// here reaches the caller directly rather than inside a faulted task.
        /// </summary>
        public override Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, BowerFeed feed, string relativeUrl)
        {

            // Checks each task against the feed and stops at the first one that fails. A request
            // carrying key data gets 403, one that is neither keyed nor anonymous gets 401, and an
            // anonymous one gets 403. Both 403 messages name the user recorded for downloads.
            void ValidateTasks(int feedId, params ProGetSecuredTask[] tasks)
            {
                foreach (var task in tasks)
                {
                    var isAuthorized = apiContext.IsAuthorizedForTask(task, feedId);

                    if (!isAuthorized)
                    {
                        if (apiContext.KeyData != null)
                        {
                            throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
                        }
                        else if (!apiContext.IsAnonymous)
                        {
                            // THIS IS NOT A GLITCH -- bower clients currently don't request anonymously unless the server asks for it.
                            throw new HttpException(401, "You must supply credentials to perform this action.");
                        }
                        else
                        {
                            throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
                        }
                    }
                }

            }

            var match = UrlRegex.Match(relativeUrl);
            if (!match.Success)
            {
                throw new HttpException(400, "Invalid request URL.");
            }
            else
            {
                // Responses differ by the caller's credentials and by encoding, so caches must key
                // on both headers.
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

                // Runs for every matched URL before the HTTP method is inspected, so even a 405
                // reply needs this check to pass first.
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feedId: feed.FeedId);

                // Capture the package name, if any
                var packageName = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);

                // Percent escapes are decoded, so "packages/my%20pkg" gives the name "my pkg". A
                // bare "packages" gives an empty name.
                if (context.Request.HttpMethod == "GET")
                {

                    ValidateTasks(feed.FeedId, ProGetSecuredTask.FeedView);

                    // An empty name lists popular packages, and "search/" followed by at least one
                    // character runs a search. Anything else, including a bare "search/", is
                    // looked up as a package name. So "search/jq" searches for "jq", while
                    // "search/" reaches WritePackage as the name "search/".
                    if (string.IsNullOrEmpty(packageName))
                        WriteAllPackages(feed, context);
                    else if (packageName.StartsWith("search/", StringComparison.OrdinalIgnoreCase) && packageName.Length > "search/".Length)
                    {
                        var searchTerm = packageName["search/".Length..];

                        WriteSearchResults(feed, context, searchTerm);
                    }
                    else
                    {
                        WritePackage(feed, packageName, context);
                    }
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    // Registration needs add rights, and the URL must stop at "packages". The name
                    // and repository URL arrive as form fields instead.
                    ValidateTasks(feed.FeedId, ProGetSecuredTask.FeedPackagesAdd);

                    if (!string.IsNullOrEmpty(packageName))
                    {
                        throw new HttpException(400, "Package name cannot be specified in URL for a POST.");
                    }
                    else
                    {
                        var registerName = context.Request.Form["name"];
                        var registerUrl = context.Request.Form["url"];
                        // Whitespace-only values count as missing, so both fields must hold
                        // visible text.
                        if (string.IsNullOrWhiteSpace(registerName) || string.IsNullOrWhiteSpace(registerUrl))
                        {
                            throw new HttpException(400, "Fields \"name\" and \"url\" are required.");
                        }
                        else
                        {
                            // An existing name goes through the same create-or-update call as a
                            // new one, so posting a name again does not fail here. Success answers
                            // 201 with a short text body.
                            DB.BowerPackages_CreateOrUpdatePackage(feed.FeedId, registerName, registerUrl);

                            context.Response.StatusCode = 201;
                            context.Response.ContentType = "text/html";
                            context.Response.Output.Write("Package registered.");
                        }
                    }
                }
                else
                {
                    // Any method besides GET and POST, including HEAD, is rejected, but only after
                    // the privilege check above has passed.
                    throw new HttpException(405, "This service only accepts GET and POST request types.");
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Writes a JSON array with one object per search hit, and no hits yield []. Disposing the
        /// JsonTextWriter flushes it and, under Newtonsoft's default CloseOutput setting, also
        /// closes the response writer.
        /// </summary>
        private static void WriteSearchResults(BowerFeed feed, AhHttpContext context, string searchTerm)
        {
            context.Response.ContentType = "application/json";
            using (var jsonWriter = new JsonTextWriter(context.Response.Output))
            {
                jsonWriter.WriteStartArray();
                foreach (var package in feed.Search(searchTerm))
                {
                    WriteSinglePackage(jsonWriter, package);
                }
                jsonWriter.WriteEndArray();
            }
        }
        /// <summary>
        /// Same array shape as WriteSearchResults, filled from the feed's popular packages instead
        /// of a search.
        /// </summary>
        private static void WriteAllPackages(BowerFeed feed, AhHttpContext context)
        {
            context.Response.ContentType = "application/json";
            using (var jsonWriter = new JsonTextWriter(context.Response.Output))
            {
                jsonWriter.WriteStartArray();
                foreach (var package in feed.GetPopularPackages())
                {
                    WriteSinglePackage(jsonWriter, package);
                }
                jsonWriter.WriteEndArray();
            }
        }
        /// <summary>
        /// Writes one object rather than an array. An unknown name sets 404 and leaves both the
        /// body and the content type unset.
        /// </summary>
        private static void WritePackage(BowerFeed feed, string packageName, AhHttpContext context)
        {
            var package = feed.TryGetPackage(packageName);
            if (package == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                context.Response.ContentType = "application/json";
                using (var jsonWriter = new JsonTextWriter(context.Response.Output))
                {
                    WriteSinglePackage(jsonWriter, package);
                }
            }
        }
        /// <summary>
        /// Emits {"name":…,"url":…,"hits":…}, with url taken from the package's repository URL.
        /// Callers open and close any surrounding array.
        /// </summary>
        private static void WriteSinglePackage(JsonTextWriter jsonWriter, BowerPackage package)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("name");
            jsonWriter.WriteValue(package.Name);
            jsonWriter.WritePropertyName("url");
            jsonWriter.WriteValue(package.RepositoryUrl);
            jsonWriter.WritePropertyName("hits");
            jsonWriter.WriteValue(package.Hits);
            jsonWriter.WriteEndObject();
        }
    }
}
