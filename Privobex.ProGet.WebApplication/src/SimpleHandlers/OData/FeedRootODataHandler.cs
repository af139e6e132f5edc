/*
 * Answers requests for a feed's root URL with an Atom Publishing Protocol service document that
 * lists one "Packages" collection, so OData clients can find where package queries go. PUT
 * requests to the same URL go to NuGetApi instead. The base class checks the license, matches the
 * URL and checks authorization before ProcessRequestInternal runs.
 */
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.WebApplication.UI.Controls;
using Privobex.Web.PageFree;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using System.Xml;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    [RegexUrl("/nuget/", @"([^/$](?!%24))+/?$")]
    internal sealed class FeedRootODataHandler : ODataHandlerBase
    {
        /// <summary>
        /// Matches "/nuget/{feed}" with an optional trailing slash. No feed-name character may be
        /// '/' or '$', and none may be followed by "%24", so "/nuget/Main/" matches while
        /// "/nuget/Main/Packages" and "/nuget/$metadata" do not. The group is named after
        /// Index_FeedName, so the base class reads the feed as group 1.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            @"^/nuget/(?<" + FeedRootODataHandler.Index_FeedName + @">([^/$](?!%24))+)/?$",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase
            );

        protected override Regex UrlExpression
        {
            get { return UrlRegex; }
        }

        protected override void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext)
        {
            // A PUT on the feed root is handed off entirely, and no service document is written.
            if (context.Request.HttpMethod == "PUT")
            {
                new NuGetApi().ProcessRequest(context);
                return;
            }

            context.Response.ContentType = "text/xml";

            using (var xml = XmlWriter.Create(context.Response.Output))
            {
                xml.WriteStartElement("service", "http://www.w3.org/2007/app");
                xml.WriteAttributeString("xml", "base", null, context.Request.Url.ToString());
                xml.WriteAttributeString("xmlns", "atom", null, "http://www.w3.org/2005/Atom");
                xml.WriteAttributeString("xmlns", "app", null, "http://www.w3.org/2007/app");

                xml.WriteStartElement("workspace");
                xml.WriteElementString("title", "http://www.w3.org/2005/Atom", "Default");

                xml.WriteStartElement("collection");
                xml.WriteAttributeString("href", "Packages");
                xml.WriteElementString("title", "http://www.w3.org/2005/Atom", "Packages");
                xml.WriteEndElement();

                // These close workspace and then service; disposing the writer at the end of the
                // using block flushes it to the response.
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
        }
    }
}
