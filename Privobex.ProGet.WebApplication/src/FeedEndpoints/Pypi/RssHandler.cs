/*
 * Serves "rss/updates.xml" as an RSS 0.91 document to callers holding ViewFeedDetails. It writes
 * the channel header and then one item per package from an empty-query search limited to 40
 * results. Each item carries a title, a browse link, a description and an RFC 1123 date, and the
 * XML is written directly into the compressed response stream.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using System.Globalization;
using System.Xml;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi
{
    internal sealed class RssHandler : EndpointSubhandler<PypiFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
        {
            // Only this exact path, in any letter case, is claimed; there is no trailing-slash
            // variant.
            if (string.Equals(relativeUrl, "rss/updates.xml", StringComparison.OrdinalIgnoreCase))
            {
                ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewFeedDetails);
                await WriteUpdatedPackagesAsync(context, feed);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The writer is disposed at the end of this method, which flushes the XML and, because
        /// CloseOutput is set, closes the response stream.
        /// </summary>
        private static async Task WriteUpdatedPackagesAsync(AhHttpContext context, PypiFeed feed)
        {
            using var writer = GetXmlWriter(context);

            writer.WriteDocType("rss", "-//Netscape Communications//DTD RSS 0.91//EN", "http://www.rssboard.org/rss-0.91.dtd", null);
            writer.WriteStartElement("rss");
            writer.WriteAttributeString("version", "0.91");

            writer.WriteStartElement("channel");
            writer.WriteElementString("title", feed.FeedName + " recent updates");
            writer.WriteElementString("link", feed.ProGetFeedBrowseUrl);
            writer.WriteElementString("description", "Recent updates to the " + feed.FeedName + " feed");
            writer.WriteElementString("language", "en");

            // Items appear in whatever order SearchPackagesAsync returns them, up to 40.
            var packages = await feed.SearchPackagesAsync(string.Empty, 40);
            foreach (var package in packages.Results)
            {
                // Metadata is fetched separately for each package, so one request can make up to
                // 40 such calls.
                var metadata = await package.GetMetadataAsync();

                writer.WriteStartElement("item");
                writer.WriteElementString("title", package.Name + " " + package.Version);
                // For example, a package "Django" at version "4.2" links to the browse URL
                // followed by "Django/4.2", with each segment escaped.
                writer.WriteElementString("link", feed.ProGetFeedBrowseUrl + Uri.EscapeDataString(package.Name) + "/" + Uri.EscapeDataString(package.Version.ToNormalizedUniqueString()));
                // A package without a description gets an empty description element.
                writer.WriteElementString("description", metadata.Description?.Text ?? string.Empty);
                writer.WriteElementString("pubDate", FormatDate(metadata.Published));
                writer.WriteEndElement();
            }

            // The first call closes channel and the second closes rss.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private static string FormatDate(DateTimeOffset? dateTimeOffset)
        {
            // A missing date falls back to the current time. "r" with the invariant culture gives
            // the RFC 1123 form in GMT, which RSS expects.
            return (dateTimeOffset ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("r", CultureInfo.InvariantCulture);
        }

        private static XmlWriter GetXmlWriter(AhHttpContext context)
        {
            // CloseOutput makes disposing the returned writer also close the compressed output
            // stream, which no other code here disposes.
            context.Response.ContentType = "text/xml";
            return XmlWriter.Create(
                context.GetOutputStreamWithCompression(),
                new XmlWriterSettings()
                {
                    Indent = true,
                    CloseOutput = true
                });
        }
    }
}
