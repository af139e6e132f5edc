/*
 * Answers a feed discovery request with an XML feedList containing one entry per feed the current
 * user may view. Each entry carries an identifier derived from the feed id, the feed name, and
 * relative package and push URLs built from the URL-encoded name. It also carries the URL of the
 * feed's browse page.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml;
using Privobex.ProGet.Controls.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.RuntimeConfiguration;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.NuGet;
using Privobex.Security;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGetExt
{
    [CanonicalUrl("/nugetext/discover-feeds")]
    internal sealed class NuGetFeedDiscoveryHandler : SimpleHandler
    {
        protected override void ProcessRequest(System.Web.HttpContext context)
        {
            context.Response.ContentType = "text/xml";

            // Disposing the writer at the end of the using block flushes the buffered XML into the
            // response output.
            using (var writer = XmlWriter.Create(context.Response.Output))
            {
                writer.WriteStartElement("feedList", "http://nugetext.org/schemas/nuget-feed-discovery/1.0.0");

                // Child elements are written without a namespace argument, so they inherit the
                // feedList default namespace. Only feeds the caller may view are listed.
                foreach (var feed in StoredProcs.Feeds_GetFeeds(Data.Domains.YN.No).Execute().Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeed, f.Feed_Id)))
                {
                    writer.WriteStartElement("feed");
                    // The feed id fills the first four GUID bytes and every other byte is zero, so
                    // feed 5 gives "00000005-0000-0000-0000-000000000000".
                    writer.WriteElementString("guid", new Guid(feed.Feed_Id, 0, 0, new byte[8]).ToString("D"));
                    writer.WriteElementString("name", feed.Feed_Name);
                    // UrlEncode turns spaces into '+', so a feed named "My Feed" gets
                    // "/nuget/My+Feed".
                    writer.WriteElementString("url", "/nuget/" + HttpUtility.UrlEncode(feed.Feed_Name));
                    writer.WriteElementString("pushUrl", "/api/v2/package/" + HttpUtility.UrlEncode(feed.Feed_Name));
                    writer.WriteElementString("htmlUrl", BrowseFeedPage.BuildUrl(feed.Feed_Name));
                    writer.WriteEndElement();
                }

                // Closes feedList, leaving an empty but well-formed list when no feed passes the
                // filter.
                writer.WriteEndElement();
            }
        }
    }
}
