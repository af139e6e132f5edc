/*
 * Serves the Search() function for a feed. It requires searchTerm, targetFramework and
 * includePrerelease in the query string and strips the single quotes placed around the string
 * arguments. For $count it writes the number of matches as plain text; otherwise it runs
 * packageContext.Search and writes the results as Atom or JSON through the base class's
 * WriteQueryResults.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.OData;
using Privobex.Web.PageFree;
using Privobex.ProGet.Packages;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    [RegexUrl("/nuget/", @"[^/]+/Search.*")]
    internal sealed class SearchODataHandler : ODataHandlerBase
    {
        private const int Index_Count = 2;

        /// <summary>
        /// Accepts "/nuget/{feed}/Search" or "Search()", each with an optional trailing slash and
        /// an optional "$count" or "%24count" suffix, for example "/nuget/Main/Search()/$count".
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            @"^/nuget/(?<" + SearchODataHandler.Index_FeedName + @">[^/]+)/Search(\(\))?/?" +
            @"(?<" + SearchODataHandler.Index_Count + @">(\$|%24)count)?$",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        protected override Regex UrlExpression
        {
            get { return UrlRegex; }
        }

        protected override void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext)
        {
            var searchTerm = context.Request.QueryString["searchTerm"];
            var targetFramework = context.Request.QueryString["targetFramework"];
            // A missing parameter gives a bare 400 with no body; empty values pass this check.
            if (searchTerm == null || targetFramework == null || context.Request.QueryString["includePrerelease"] == null)
            {
                context.Response.StatusCode = 400;
                return;
            }

            bool includePrerelease;
            // bool.TryParse accepts only "true" or "false" in any case, ignoring surrounding
            // whitespace, so "1" or a quoted "'true'" gives 400.
            if (!bool.TryParse(context.Request.QueryString["includePrerelease"], out includePrerelease))
            {
                context.Response.StatusCode = 400;
                return;
            }

            // Only quotes at the ends are removed, so "'jquery'" becomes "jquery" while inner
            // quotes stay.
            searchTerm = searchTerm.Trim('\'');
            targetFramework = targetFramework.Trim('\'');

            if (!match.Groups[Index_Count].Success)
            {
                var queryResults = packageContext.Search(QueryOptions.FromQueryString(context.Request.QueryString), searchTerm, targetFramework, includePrerelease);
                // As for Packages, connector failures are reported in a header while the available
                // results are still written.
                if (!queryResults.Success)
                    context.Response.AppendHeader("x-pgconnectorerror", string.Join(Environment.NewLine, queryResults.Errors.Select(x => x.Message)));

                var baseUrl = context.Request.Url.ToString();
                var searchIndex = baseUrl.IndexOf("Search()", StringComparison.OrdinalIgnoreCase);
                if (searchIndex < 0)
                    searchIndex = baseUrl.IndexOf("/Search", StringComparison.OrdinalIgnoreCase) + 1;
                baseUrl = baseUrl.Substring(0, searchIndex);

                // Parsed again here only to read InlineCount for WriteQueryResults.
                var options = QueryOptions.FromQueryString(context.Request.QueryString);

                IPackageFormatter<ProGetFeedPackage> formatter;
                if (string.Equals(context.Request.QueryString["$format"], "json", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.ContentType = "application/json";
                    formatter = PackageFormatters.Json;
                }
                else
                {
                    context.Response.ContentType = "application/atom+xml";
                    formatter = PackageFormatters.Atom;
                }

                WriteQueryResults(formatter.WriteSearch, context, queryResults, packageContext.FeedId, baseUrl, feedName, options.InlineCount);
            }
            else
            {
                // $count ignores $format and writes the result of SearchCount as plain text.
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(
                    packageContext.SearchCount(QueryOptions.FromQueryString(context.Request.QueryString), searchTerm, targetFramework, includePrerelease)
                    );
            }
        }
    }
}
