/*
 * Publishes "rss/updates.xml" as an RSS 0.91 document listing recently updated packages, for
 * callers with feed-view rights. The channel carries the feed name and browse URL. Each item is
 * built from the first package of one search result, with a browse link and an RFC 1123 publish
 * date. The XML writer owns the compressed response stream and closes it when disposed.
 */
using System.Globalization;
using System.Xml;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed class RssHandler : EndpointSubhandler<PypiFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        if (string.Equals(relativeUrl, "rss/updates.xml", StringComparison.OrdinalIgnoreCase))
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);

            await WriteUpdatedPackagesAsync(context, feed);

            return true;
        }

        return false;
    }

    private static async Task WriteUpdatedPackagesAsync(AhHttpContext context, PypiFeed feed)
    {
        // Disposing the writer at method end flushes the XML and, because CloseOutput is set, also
        // closes the compressed output stream.
        using var xw = GetXmlWriter(context);

        xw.WriteDocType(
            "rss",
            "-//Netscape Communications//DTD RSS 0.91//EN",
            "http://www.rssboard.org/rss-0.91.dtd",
            null
        );

        xw.WriteStartElement("rss");
        xw.WriteAttributeString("version", "0.91");

        xw.WriteStartElement("channel");

        xw.WriteElementString("title", feed.FeedName + " recent updates");
        xw.WriteElementString("link", feed.ProGetFeedBrowseUrl);
        xw.WriteElementString("description", "Recent updates to the " + feed.FeedName + " feed");
        xw.WriteElementString("language", "en");

        // The search uses an empty term and asks for 40 results; the default token means a client
        // disconnect does not cancel this query.
        var packagesOptions = await feed.SearchLatestPackagesAsync(string.Empty, 40, false, default);

        foreach (var p in packagesOptions.Results)
        {
            // Each result is an indexable group, and only its first entry feeds the item.
            var package = p[0];
            xw.WriteStartElement("item");
            xw.WriteElementString("title", package.Name + " " + package.Version);
            // The item link is the browse URL plus the escaped name, a slash and the escaped
            // normalized version string.
            xw.WriteElementString("link", $"{feed.ProGetFeedBrowseUrl}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}");
            xw.WriteElementString("description", package.Summary ?? string.Empty);
            xw.WriteElementString("pubDate", FormatDate(package.Published));
            xw.WriteEndElement();
        }

        // The first call closes channel and the second closes rss, matching the two start elements
        // above.
        xw.WriteEndElement();
        xw.WriteEndElement();
    }

    /// <summary>
    /// A missing publish date falls back to the current time, and "r" formats the UTC value in RFC
    /// 1123 style with a GMT suffix.
    /// </summary>
    private static string FormatDate(DateTimeOffset? dateTimeOffset) => (dateTimeOffset ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("r", CultureInfo.InvariantCulture);

    private static XmlWriter GetXmlWriter(AhHttpContext context)
    {
        // The content type is set before the writer is created, so it is in place before any
        // output is written.
        context.Response.ContentType = "text/xml";
        return XmlWriter.Create(
            context.GetOutputStreamWithCompression(),
            new XmlWriterSettings
            {
                Indent = true,
                CloseOutput = true
            }
        );
    }
}
