/*
 * Serves the NuGet OData Packages collection in one of three forms: a plain-text count when the
 * path ends in $count, JSON when $format is json, and an Atom feed otherwise. Each form parses the
 * query string into QueryOptions and asks PackageContext.Current for results or a count. The JSON
 * and Atom forms also hand their formatter a base URL, made by cutting the request path just
 * before its last "Packages".
 */
using System;
using System.Web;
using System.Xml;
using Privobex.ProGet.WebApplication.OData;
using Privobex.ProGet.WebApplication.Packages;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    /// <summary>
    /// Matches /nuget/Packages, /nuget/Packages(), and either followed by /$count.
    /// </summary>
    [RegexUrl(@"^/nuget/Packages(\(\))?/?(\$count)?$")]
    internal sealed class NuGetPackages : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }
        public void ProcessRequest(HttpContext context)
        {
            // A $count request returns only the plain-text number of matches for the same query
            // options.
            if (!context.Request.Url.AbsolutePath.EndsWith("$count"))
            {
                // The comparison ignores case, so json and JSON both select JSON, while any other
                // value or a missing $format falls through to Atom.
                if (StringComparer.OrdinalIgnoreCase.Equals(context.Request.QueryString["$format"], "json"))
                {
                    context.Response.ContentType = "application/json";

                    string url = context.Request.Url.GetLeftPart(UriPartial.Path);
                    url = url.Substring(0, url.LastIndexOf("Packages", StringComparison.OrdinalIgnoreCase));

                    var q = QueryOptions.FromQueryString(context.Request.QueryString);
                    PackageJsonFormatter.WriteJsonData(PackageContext.Current.Query(q), context.Response.Output, url);
                    return;
                }

                context.Response.ContentType = "application/atom+xml";
                // Disposing the writer closes the open feed element and flushes into the response.
                using (var xml = XmlWriter.Create(context.Response.Output))
                {
                    WriteFeed(xml, context);
                }
            }
            else
            {
                context.Response.ContentType = "text/plain";
                // The count is written as bare text, with no XML or JSON around it.
                context.Response.Output.Write(PackageContext.Current.QueryCount(QueryOptions.FromQueryString(context.Request.QueryString)));
            }
        }

        private static void WriteFeed(XmlWriter xml, HttpContext context)
        {
            string url = context.Request.Url.GetLeftPart(UriPartial.Path);
            url = url.Substring(0, url.LastIndexOf("Packages", StringComparison.OrdinalIgnoreCase));

            xml.WriteStartElement("feed", "http://www.w3.org/2005/Atom");
            xml.WriteAttributeString("xml", "base", null, url);
            xml.WriteAttributeString("xmlns", "d", null, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("xmlns", "m", null, "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
            xml.WriteStartElement("title");
            xml.WriteAttributeString("type", "text");
            xml.WriteValue("Packages");
            xml.WriteEndElement();
            xml.WriteElementString("id", url + "Packages");
            // The K specifier with a UTC time emits "Z", giving an RFC 3339 timestamp as Atom
            // requires.
            xml.WriteElementString("updated", DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            xml.WriteStartElement("link");
            xml.WriteAttributeString("rel", "self");
            xml.WriteAttributeString("title", "Packages");
            // Relative link, resolved against the xml:base set on the feed.
            xml.WriteAttributeString("href", "Packages");
            xml.WriteEndElement();
            var q = QueryOptions.FromQueryString(context.Request.QueryString);
            // Entries go inside the still-open feed element, which the following end call closes.
            PackageAtomFormatter.WriteAtomData(PackageContext.Current.Query(q), xml, url);
            xml.WriteEndElement();
        }
    }
}
