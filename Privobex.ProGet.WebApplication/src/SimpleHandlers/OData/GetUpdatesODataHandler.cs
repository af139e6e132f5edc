/*
 * Answers NuGet OData GetUpdates requests for one feed. It checks the required packageIds,
 * versions, includePrerelease and includeAllVersions arguments, and treats targetFrameworks and
 * versionConstraints as empty when absent. Without a $count suffix, it caps $top at the configured
 * maximum, runs GetUpdates on the PackageContext and writes Atom or JSON. With the suffix, it
 * writes only the count as plain text. Each list argument goes to PackageContext as one string
 * with its outer quotes removed; the handler does not split it.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.OData;
using Privobex.Web.PageFree;
using Privobex.ProGet.Packages;
using System.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    [RegexUrl(@"/nuget/", @"[^/]+/GetUpdates.*")]
    internal sealed class GetUpdatesODataHandler : ODataHandlerBase
    {
        /// <summary>
        /// Group 2 matches a trailing "$count" or its percent-encoded "%24count". ExplicitCapture
        /// leaves the "(\(\))" group uncaptured, so the named groups 1 and 2 are the only numbered
        /// ones.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(@"^/nuget/(?<1>[^/]+)/GetUpdates(\(\))?/?(?<2>(\$|%24)count)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private const int Index_Count = 2;

        protected override Regex UrlExpression => UrlRegex;

        protected override void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext)
        {
            var packageIdsValue = context.Request.QueryString["packageIds"];
            var versionsValue = context.Request.QueryString["versions"];
            var targetFrameworksValue = context.Request.QueryString["targetFrameworks"] ?? string.Empty;
            var versionConstraintsValue = context.Request.QueryString["versionConstraints"] ?? string.Empty;
            // Any of these four missing gives 400. The two optional arguments were already
            // defaulted to empty above.
            if (packageIdsValue == null || versionsValue == null || context.Request.QueryString["includePrerelease"] == null || context.Request.QueryString["includeAllVersions"] == null)
            {
                context.Response.StatusCode = 400;
                return;
            }

            bool includePrerelease;
            // TryParse accepts only "true" or "false", ignoring case. Values such as "1" or "yes"
            // give 400.
            if (!Boolean.TryParse(context.Request.QueryString["includePrerelease"], out includePrerelease))
            {
                context.Response.StatusCode = 400;
                return;
            }

            bool includeAllVersions;
            if (!Boolean.TryParse(context.Request.QueryString["includeAllVersions"], out includeAllVersions))
            {
                context.Response.StatusCode = 400;
                return;
            }

            // Trim removes quotes only at the ends, so 'A|B' becomes A|B and its separators stay
            // as sent.
            packageIdsValue = packageIdsValue.Trim('\'');
            versionsValue = versionsValue.Trim('\'');
            targetFrameworksValue = targetFrameworksValue.Trim('\'');
            versionConstraintsValue = versionConstraintsValue.Trim('\'');

            if (!match.Groups[Index_Count].Success)
            {
                var maxResults = WebAppConfig.MaxQueryResults;

                var options = QueryOptions.FromQueryString(context.Request.QueryString);
                // With a maximum of 100, a $top of 500 or no $top becomes 100, while a $top of 20
                // stays. With no maximum configured, $top is left as requested.
                if (maxResults != null)
                {
                    if (options.Top == null || options.Top > maxResults)
                        options.Top = maxResults;
                }

                var results = packageContext.GetUpdates(options, packageIdsValue, versionsValue, targetFrameworksValue, includePrerelease, includeAllVersions, versionConstraintsValue);
                // Failures are reported in this header, but the response still carries whatever
                // results came back.
                if (!results.Success)
                    context.Response.AppendHeader("x-pgconnectorerror", string.Join(Environment.NewLine, results.Errors.Select(x => x.Message)));

                var baseUri = context.Request.Url.ToString();
                baseUri = baseUri.Substring(0, baseUri.IndexOf("GetUpdates", StringComparison.OrdinalIgnoreCase));

                IPackageFormatter<ProGetFeedPackage> formatter;
                // JSON is chosen only for $format=json in any case; anything else gives Atom.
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

                WriteQueryResults(formatter.WriteGetUpdates, context, results, packageContext.FeedId, baseUri, feedName, options.InlineCount, GetSelectSet(options.Select));
            }
            else
            {
                // The count path builds fresh options from the query string, so the $top cap and
                // $format do not apply here.
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(packageContext.GetUpdatesCount(QueryOptions.FromQueryString(context.Request.QueryString), packageIdsValue, versionsValue, targetFrameworksValue, includePrerelease, includeAllVersions, versionConstraintsValue));
            }
        }
    }
}
