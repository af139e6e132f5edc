/*
 * Serves OData "Packages" requests for a feed. The URL may carry key=value parameters in
 * parentheses, a property path after a slash, or a trailing $count. The parameters and the query
 * string become QueryOptions for packageContext. A count is written as plain text, a property goes
 * through the formatter's WriteProperty, and otherwise the full result set goes through the base
 * class's WriteQueryResults as Atom or JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.OData;
using Privobex.ProGet.WebApplication.Properties;
using Privobex.Web.PageFree;
using Privobex.ProGet.Packages;
using System;
using Privobex.NuGet.Packages;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    [RegexUrl("/nuget/", @"[^/]+/Packages.*")]
    internal sealed class PackagesODataHandler : ODataHandlerBase
    {
        private const int Index_Parameters = 2;
        private const int Index_ParameterName = 3;
        private const int Index_ParameterValue = 4;
        private const int Index_PropertySelect = 5;
        private const int Index_Count = 6;

        /// <summary>
        /// "/nuget/Main/Packages(Id='A',Version='1.0')" captures the names Id and Version and the
        /// values 'A' and '1.0', with the quotes kept. "/nuget/Main/Packages(Id='A')/Description"
        /// captures "Description" as the property, and "/nuget/Main/Packages/$count" sets the count
        /// group. A quoted value may contain commas, while an unquoted one stops at ',' or ')'.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            @"^/nuget/(?<" + PackagesODataHandler.Index_FeedName + @">[^/]+)/Packages" +
            @"(?<" + PackagesODataHandler.Index_Parameters + @">\(((?<" + PackagesODataHandler.Index_ParameterName + @">[^=]+)=(?<" + PackagesODataHandler.Index_ParameterValue + @">('[^']*')|[^,\)]*),?)*\))?" +
            @"(/(?<" + PackagesODataHandler.Index_PropertySelect + @">((?<!%24)[^\$](?!%24))+)?)?" +
            @"(?<" + PackagesODataHandler.Index_Count + @">(\$|%24)count)?$",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        protected override Regex UrlExpression
        {
            get { return UrlRegex; }
        }

        protected override void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext)
        {
            // Names and values are paired by capture order, so the nth name goes with the nth
            // value; a URL without parentheses gives an empty sequence.
            var parameters = match.Groups[Index_ParameterName].Captures.Cast<Capture>().Zip(match.Groups[Index_ParameterValue].Captures.Cast<Capture>(), (k, v) => new KeyValuePair<string, string>(k.Value, v.Value));

            if (!match.Groups[Index_Count].Success)
            {
                var options = QueryOptions.FromQueryString(context.Request.QueryString, parameters);
                var queryResults = packageContext.Query(options);
                // Connector failures do not stop the response: the results that exist are still
                // written, and the error messages are joined into the x-pgconnectorerror header.
                if (!queryResults.Success)
                    context.Response.AppendHeader("x-pgconnectorerror", string.Join(Environment.NewLine, queryResults.Errors.Select(x => x.Message)));

                // When ODataBaseUrl is configured, it replaces the scheme and host taken from the
                // request.
                var baseUrl = ProGetConfig.ODataBaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                {
                    var split = context.Request.Url.ToString().Split(new char[] { '/' }, 4);
                    baseUrl = string.Format("{0}//{1}", split[0], split[2]);
                }

                baseUrl = baseUrl.TrimEnd('/') + "/nuget/" + HttpUtility.UrlEncode(feedName) + "/";
                
                IPackageFormatter<ProGetFeedPackage> formatter;
                // JSON is used only when $format is "json" in any case; any other value, or none,
                // gives Atom.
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

                // A property path bypasses WriteQueryResults, so feed adapters are not applied to
                // property output.
                if (match.Groups[Index_PropertySelect].Success)
                {
                    formatter.WriteProperty(queryResults, context.Response.Output, baseUrl, feedName, match.Groups[Index_PropertySelect].Value);
                    return;
                }

                WriteQueryResults(formatter.WriteQuery, context, queryResults, packageContext.FeedId, baseUrl, feedName, options.InlineCount);
            }
            else
            {
                // $count ignores $format and writes just the count returned by QueryCount as plain
                // text.
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(
                    packageContext.QueryCount(QueryOptions.FromQueryString(context.Request.QueryString, parameters))
                    );
            }
        }
    }
}
