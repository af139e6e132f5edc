/*
 * Answers NuGet OData FindPackagesById requests for one feed. It reads the id query parameter and
 * adds a case-insensitive Id match to any $filter the caller sent. It then runs the query through
 * the feed's PackageContext and writes the results as Atom or JSON. Connector errors go into a
 * response header, and whatever results came back are still written.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.OData;
using Privobex.ProGet.Packages;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    [RegexUrl(@"/nuget/", @"[^/]+/FindPackagesById.*")]
    internal sealed class FindPackagesByIdODataHandler : ODataHandlerBase
    {
        /// <summary>
        /// Group 1 is the segment after /nuget/. An optional "()" and trailing slash are allowed,
        /// so /nuget/Default/FindPackagesById() matches.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(@"^/nuget/(?<1>[^/]+)/FindPackagesById(\(\))?/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        protected override Regex UrlExpression => UrlRegex;

        protected override void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext)
        {
            var idValue = context.Request.QueryString["id"];
            // A missing or empty id ends the request with 400 and no body.
            if (string.IsNullOrEmpty(idValue))
            {
                context.Response.StatusCode = 400;
                return;
            }

            // Strips the quotes that wrap OData string arguments, so 'Foo' becomes Foo. Embedded
            // quotes are then doubled as OData literals require, so O'Brien becomes O''Brien.
            idValue = idValue.Trim('\'');
            var escapedId = idValue.Replace("'", "''");

            var options = NuGet.Packages.PackageQueryOptions.FromQueryString(context.Request.QueryString);
            // The caller's filter is parenthesised so an "or" inside it cannot widen the id match.
            // For example, IsLatestVersion becomes "(IsLatestVersion) and (tolower(Id) eq
            // tolower('Foo'))".
            if (!string.IsNullOrWhiteSpace(options.Filter))
                options.Filter = string.Format("({0}) and (tolower(Id) eq tolower('{1}'))", options.Filter, escapedId);
            else
                options.Filter = string.Format("(tolower(Id) eq tolower('{0}'))", escapedId);

            var results = packageContext.Query(options);
            if (!results.Success)
                context.Response.AppendHeader("x-pgconnectorerror", string.Join(Environment.NewLine, results.Errors.Select(x => x.Message)));

            var baseUri = context.Request.Url.ToString();
            // Keeps the URL up to the method name, so .../nuget/Default/FindPackagesById()?id='x'
            // yields .../nuget/Default/ for the formatter's links.
            baseUri = baseUri.Substring(0, baseUri.IndexOf("FindPackagesById", StringComparison.OrdinalIgnoreCase));

            IPackageFormatter<ProGetFeedPackage> formatter;
            // JSON is chosen only for $format=json in any case; anything else, including no
            // $format, gives Atom.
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

            WriteQueryResults(formatter.WriteQuery, context, results, packageContext.FeedId, baseUri, feedName, options.InlineCount, GetSelectSet(options.Select));
        }
    }
}
