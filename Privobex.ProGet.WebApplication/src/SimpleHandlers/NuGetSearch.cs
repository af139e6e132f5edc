/*
 * Answers the OData Search() function. It first requires and validates the searchTerm,
 * targetFramework and includePrerelease query parameters, and then strips their surrounding
 * quotes. A path ending in $count returns the match count as plain text. Any other path returns
 * the matching packages: as JSON when $format is json, otherwise as an Atom feed. Both package
 * formats use a base URI made by cutting the request URL just before Search().
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using Privobex.Data;
using Privobex.ProGet.WebApplication.Packages;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    /// <summary>
    /// Any path starting with /nuget/Search( matches, including /nuget/Search()/$count.
    /// </summary>
    [RegexUrl(@"^/nuget/Search\(\)/?.*")]
    internal sealed class NuGetSearch : IHttpHandler
    {
        /// <summary>
        /// No per-request state is kept in fields, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable { get { return true; } }
        public void ProcessRequest(HttpContext context)
        {
            var q = context.Request.QueryString;
            var searchTerm = q["searchTerm"];
            var targetFramework = q["targetFramework"];
            // A missing parameter ends the request with status 400 and an empty body; an empty
            // value still passes this check.
            if (searchTerm == null || targetFramework == null || q["includePrerelease"] == null)
            {
                context.Response.StatusCode = 400;
                return;
            }

            bool includePrerelease;
            // Only text that bool.TryParse accepts, such as true or False, gets through; a value
            // like 1 or yes also yields 400.
            if (!bool.TryParse(q["includePrerelease"], out includePrerelease))
            {
                context.Response.StatusCode = 400;
                return;
            }

            // OData string literals arrive quoted, so 'json' becomes json; Trim removes every
            // leading and trailing apostrophe, not just one pair.
            searchTerm = searchTerm.Trim('\'');
            targetFramework = targetFramework.Trim('\'');

            if (!context.Request.Url.AbsolutePath.EndsWith("$count"))
            {
                var result = PackageContext.Current.Search(OData.QueryOptions.FromQueryString(context.Request.QueryString), searchTerm, targetFramework, includePrerelease);
                if (String.Equals(context.Request.QueryString["$format"], "json", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.ContentType = "application/json";
                    string baseUri = context.Request.Url.ToString();
                    baseUri = baseUri.Substring(0, baseUri.IndexOf("Search()", StringComparison.OrdinalIgnoreCase));
                    var options = OData.QueryOptions.FromQueryString(context.Request.QueryString);
                    OData.PackageJsonFormatter.WriteJsonData(result, context.Response.Output, baseUri);
                }
                else
                {
                    context.Response.ContentType = "application/atom+xml";
                    using (var xml = XmlWriter.Create(context.Response.Output))
                    {
                        WriteFeed(xml, context, result);
                    }
                }
            }
            else
            {
                context.Response.ContentType = "text/plain";
                // Uses the same query options and filters as the listing branch, so the count
                // describes the same matches.
                var result = PackageContext.Current.SearchCount(OData.QueryOptions.FromQueryString(context.Request.QueryString), searchTerm, targetFramework, includePrerelease);
                context.Response.Output.Write(result);
            }
        }
        private static void WriteFeed(XmlWriter xml, HttpContext context, IEnumerable<IPackage> packages)
        {
            string baseUri = context.Request.Url.ToString();
            // The same cut as the JSON branch, so both formats resolve entry links against the
            // same base.
            baseUri = baseUri.Substring(0, baseUri.IndexOf("Search()", StringComparison.OrdinalIgnoreCase));

            xml.WriteStartElement("feed", "http://www.w3.org/2005/Atom");
            xml.WriteAttributeString("xml", "base", null, baseUri);
            xml.WriteAttributeString("xmlns", "d", null, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("xmlns", "m", null, "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

            xml.WriteStartElement("title");
            xml.WriteAttributeString("type", "text");
            xml.WriteValue("Search");
            xml.WriteEndElement();

            xml.WriteElementString("id", baseUri + "Search()/");
            // The K specifier writes Z for a UTC time, giving an Atom-style timestamp with no
            // fractional seconds.
            xml.WriteElementString("updated", DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));

            xml.WriteStartElement("link");
            xml.WriteAttributeString("rel", "self");
            xml.WriteAttributeString("title", "Search");
            xml.WriteAttributeString("href", "Search");
            xml.WriteEndElement();

            // Entries are written after the feed title, id, updated and self link, so they come
            // inside the still-open feed element.
            OData.PackageAtomFormatter.WriteAtomData(packages, xml, baseUri);

            xml.WriteEndElement();
        }
    }
}
