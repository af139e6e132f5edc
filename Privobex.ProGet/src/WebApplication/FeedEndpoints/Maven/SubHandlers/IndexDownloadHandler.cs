/*
 * Serves the Maven repository index files under .index/ from a per-feed folder in the Maven
 * artifact storage. The .gz index is streamed as stored. The .properties file is generated from
 * the .gz file's last write time and the feed name, so both requests need the .gz file to exist.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class IndexDownloadHandler : MavenRequestSubHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
        {
            // Any other .index/ path is still claimed here and answered with a 404, rather than
            // passed to another handler.
            if (!parsedUrl.OriginalPath.StartsWith(".index/"))
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            // The folder name is "I" followed by the feed id, e.g. I12 for feed 12.
            var path = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, $"I{feed.FeedId}", "nexus-maven-repository-index.gz");
            var indexFile = new FileInfo(path);
            // Checked for both files, since the properties are derived from this file's timestamp.
            if (!indexFile.Exists)
                throw new HttpException(404, "File not found.");

            if (string.Equals(parsedUrl.OriginalPath, ".index/nexus-maven-repository-index.properties", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/plain";

                // HEAD gets only the content type, with no body.
                if (context.Request.HttpMethod == "GET")
                {
                    // All four lines come from the same UTC write time, so chain-id and timestamp
                    // change together whenever the index file is rewritten.
                    var lastModified = indexFile.LastWriteTimeUtc;
                    context.Response.Output.WriteLine(lastModified.ToString(@"'#'ddd' 'MMM' 'dd' 'HH':'mm':'ss' GMT 'yyyy"));
                    context.Response.Output.WriteLine("nexus.index.id=" + feed.FeedName);
                    context.Response.Output.WriteLine($"nexus.index.chain-id={lastModified.Ticks}");
                    context.Response.Output.WriteLine($"nexus.index.timestamp={lastModified:yyyyMMddHHmmss'.'fff} +0000");
                }
            }
            else if (string.Equals(parsedUrl.OriginalPath, ".index/nexus-maven-repository-index.gz", StringComparison.OrdinalIgnoreCase))
            {
                if (context.Request.HttpMethod == "GET")
                {
                    // FileShare.Delete lets the index file be replaced or removed while it is
                    // being streamed.
                    await using var artifactStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    await context.Response.TransmitStreamAsync(artifactStream, "nexus-maven-repository-index.gz", "application/octet-stream");
                }
            }
            else
            {
                throw new HttpException(404, "File not found.");
            }

            return true;
        }
    }
}
