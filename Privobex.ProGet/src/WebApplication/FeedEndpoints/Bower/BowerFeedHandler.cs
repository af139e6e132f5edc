/*
 * Serves a Bower registry endpoint for one feed, accepting the relative URLs packages,
 * packages/{name} and packages/search/{term}. GET requests return JSON and POST registers a
 * package. ProcessRequestAsync parses the path, checks privileges, then hands off to the Write*
 * helpers. Those helpers all emit package objects through the shared WriteSinglePackage, so
 * listing, search and single lookups produce the same name/url/hits shape. All work is
 * synchronous, and the method returns an already completed task.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Bower;

internal sealed class BowerFeedHandler : FeedHandler<BowerFeed>
{
    /// <summary>
    /// Shared instance; the class holds only static fields, so one object can serve every request.
    /// </summary>
    public static readonly BowerFeedHandler Instance = new BowerFeedHandler();
    /// <summary>
    /// The whole suffix after "packages/" lands in group 1, so "packages/search/jquery" gives
    /// "search/jquery". Both "packages" and "packages/" give an empty group. Any other prefix fails
    /// the match.
    /// </summary>
    private static readonly LazyRegex UrlRegex = new LazyRegex(@"^packages(/(?<1>.*))?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public override Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, BowerFeed feed, string relativeUrl)
    {
        // Throws on the first task the caller is not authorized for. A request carrying key data
        // always gets 403 and an anonymous one gets 401, so the client can retry with credentials.
        // Any other signed-in user gets 403.
        void validatePrivileges(int feedId, params ProGetSecuredTask[] tasks)
        {
            foreach (var t in tasks)
            {
                if (!apiContext.IsAuthorizedForTask(t, feedId))
                {
                    if (apiContext.KeyData != null)
                        throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {t} task.");
                    else if (apiContext.IsAnonymous)
                        throw new HttpException(401, "You must supply credentials to perform this action.");
                    else
                        throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {t} task.");
                }
            }
        }

        var match = UrlRegex.Match(relativeUrl);
        if (!match.Success)
        {
            throw new HttpException(400, "Invalid request URL.");
        }

        // Responses depend on compression and on who is asking, so caches must keep separate
        // copies per Accept-Encoding and Authorization value.
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

        // Percent-escapes are decoded before matching, so "packages/my%20lib" is looked up as "my
        // lib".
        var escapedPackageName = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
        if (context.Request.HttpMethod == "GET")
        {
            validatePrivileges(feed.FeedId, ProGetSecuredTask.FeedView);

            // An empty name means the request was for the bare packages list.
            if (escapedPackageName.Length == 0)
            {
                WriteAllPackages(feed, context);
            }
            else if (escapedPackageName.StartsWith("search/", StringComparison.OrdinalIgnoreCase) && escapedPackageName.Length > "search/".Length)
            {
                // Reached only when text follows "search/". A bare "search/" falls through to
                // WritePackage and is looked up as a package name.
                var searchTerm = escapedPackageName.Substring("search/".Length);
                WriteSearchResults(feed, context, searchTerm);
            }
            else
            {
                WritePackage(feed, escapedPackageName, context);
            }
        }
        else if (context.Request.HttpMethod == "POST")
        {
            validatePrivileges(feed.FeedId, ProGetSecuredTask.FeedPublish);

            // POST registers through form fields only, so any name in the path is rejected with
            // 400.
            if (escapedPackageName.Length != 0)
                throw new HttpException(400, "Package name cannot be specified in URL for a POST.");
            var packageName = context.Request.Form["name"];
            var repoUrl = context.Request.Form["url"];


            // Validate the input.
            if (String.IsNullOrWhiteSpace(packageName) || String.IsNullOrWhiteSpace(repoUrl))
                throw new HttpException(400, "Fields \"name\" and \"url\" are required.");

            // Create the package (via upsert db query)
            DB.BowerPackages_CreateOrUpdatePackage(feed.FeedId, packageName, repoUrl);

            // The 201 response carries a short plain message rather than package JSON.
            context.Response.StatusCode = 201; //CREATED
            context.Response.ContentType = "text/html";
            context.Response.Output.Write("Package registered.");
        }
        else
        {
            // Any method other than GET or POST, including HEAD, is rejected with 405.
            throw new HttpException(405, "This service only accepts GET and POST request types.");
        }

        return Task.CompletedTask;
    }

    #region HTTP Methods (GET, POST)

    /// <summary>
    /// Writes a JSON array of matching packages. An empty result still produces "[]". Disposing the
    /// writer at the end of the using block flushes the JSON to the response.
    /// </summary>
    private static void WriteSearchResults(BowerFeed feed, AhHttpContext context, string searchTerm)
    {
        context.Response.ContentType = "application/json";


        using (var jsonWriter = new JsonTextWriter(context.Response.Output))
        {
            jsonWriter.WriteStartArray();
            foreach (var package in feed.Search(searchTerm, null))
            {
                WriteSinglePackage(jsonWriter, package);
            }
            jsonWriter.WriteEndArray();
        }
    }

    /// <summary>
    /// Writes the feed's popular packages as a JSON array in the same per-package shape as search
    /// results.
    /// </summary>
    private static void WriteAllPackages(BowerFeed feed, AhHttpContext context)
    {
        context.Response.ContentType = "application/json";

        using (var jsonWriter = new JsonTextWriter(context.Response.Output))
        {
            jsonWriter.WriteStartArray();
            foreach (var package in feed.GetPopularPackages(null))
            {
                WriteSinglePackage(jsonWriter, package);
            }
            jsonWriter.WriteEndArray();
        }
    }

    /// <summary>
    /// Writes one package as a bare JSON object rather than an array.
    /// </summary>
    private static void WritePackage(BowerFeed feed, string packageName, AhHttpContext context)
    {
        var package = feed.TryGetPackage(packageName);

        // If the package is not in the feed then clearly return a "not found" status code.
        if (package == null)
        {
            // No body or content type is written for a missing package; the client sees only the
            // status code.
            context.Response.StatusCode = 404;
            return;
        }

        context.Response.ContentType = "application/json";

        using (var jsonWriter = new JsonTextWriter(context.Response.Output))
        {
            WriteSinglePackage(jsonWriter, package);
        }
    }

    /// <summary>
    /// Every package is written as {"name": ..., "url": ..., "hits": ...}, with url taken from the
    /// package's repository URL.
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

    #endregion
}
