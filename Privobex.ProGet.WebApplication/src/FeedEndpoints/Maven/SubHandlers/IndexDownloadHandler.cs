/*
 * Serves the Nexus-format Maven repository index kept on disk for a feed under
 * "I{feedId}/nexus-maven-repository-index.gz" in the Maven artifact library folder. The
 * .properties file is generated on the fly from that file's last write time, and the .gz file is
 * streamed from disk. Paths outside ".index/" return false so other sub-handlers can try. Inside
 * it, a missing index file or an unknown file name gives a 404.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class IndexDownloadHandler : MavenRequestSubHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
        {
            if (!parsedUrl.OriginalPath.StartsWith(".index/"))
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.ConnectToFeed, feed.FeedId);

            var indexPath = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, $"I{feed.FeedId}", "nexus-maven-repository-index.gz");
            var fileInfo = new FileInfo(indexPath);

            // Existence is checked before the file name, so the .properties request also gets a
            // 404 when no index file exists.
            if (!fileInfo.Exists)
                throw new HttpException(404, "File not found.");

            if (string.Equals(parsedUrl.OriginalPath, ".index/nexus-maven-repository-index.properties", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/plain";
                // HEAD gets only the content type; the body is written for GET alone.
                if (context.Request.HttpMethod == "GET")
                {
                    var timestamp = fileInfo.LastWriteTimeUtc;
                    // Writes the last write time as a "#"-prefixed comment line with day, month,
                    // time, "GMT" and year, in the format of a Java properties file header.
                    context.Response.Output.WriteLine(timestamp.ToString("'#'ddd' 'MMM' 'dd' 'HH':'mm':'ss' GMT 'yyyy"));
                    context.Response.Output.WriteLine("nexus.index.id=" + feed.FeedName);
                    // The chain id is the tick count of the same last write time, so it changes
                    // whenever the index file is rewritten.
                    context.Response.Output.WriteLine($"nexus.index.chain-id={timestamp.Ticks}");
                    context.Response.Output.WriteLine($"nexus.index.timestamp={timestamp:yyyyMMddHHmmss'.'fff} +0000");
                }
            }
            else if (string.Equals(parsedUrl.OriginalPath, ".index/nexus-maven-repository-index.gz", StringComparison.OrdinalIgnoreCase))
            {
                if (context.Request.HttpMethod == "GET")
                {
                    // FileShare.Read and FileShare.Delete let other readers open the index, and
                    // let it be replaced or deleted, while it is being streamed.
                    using var indexStream = new FileStream(indexPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    await context.Response.TransmitStreamAsync(indexStream, "nexus-maven-repository-index.gz", "application/octet-stream");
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
