/*
 * Accepts PUT uploads of maven-metadata.xml and its checksum files. The feed builds its own
 * metadata, so the body is normally read and discarded. A release version is stored from the
 * upload only when the feed uses client-managed release versions, the upload is the artifact-level
 * XML itself, and the artifact already has packages. In that case the <release> element is read
 * and saved. The response is 201 either way.
 */
using System.Xml;
using System.Xml.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class UpdateMavenMetadataXmlHandler : MavenRequestSubHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
        {
            if (context.Request.HttpMethod != "PUT")
                return false;

            // Requests with no package name, or for any other file, are left to other
            // sub-handlers.
            if (!parsedUrl.TryGetNameId(out var nameId) || !string.Equals(parsedUrl.FileName, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.OverwriteFeed, feed.FeedId);

            // A null HashExtension excludes checksum uploads, and a null Version limits this to
            // the artifact-level file. The package lookup runs last, so it is skipped when a
            // cheaper condition already fails.
            if (feed.FeedConfig.UseClientManagedReleaseVersion == true
                && parsedUrl.HashExtension == null
                && parsedUrl.Version == null
                && await feed.GetPackagesAsync(nameId).AnyAsync(context.CancellationToken))
            {
                using var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding);
                var xml = System.Xml.Linq.XDocument.Load(reader);
                var release = (string?)xml.Element("metadata")?.Element("versioning")?.Element("release");
                // A missing or blank <release> leaves the stored release version untouched.
                if (!string.IsNullOrWhiteSpace(release))
                    await feed.SetReleaseVersionAsync(nameId, release).ConfigureAwait(false);
            }
            else
            {
                // The body is drained to Stream.Null so the whole upload is read before the 201 is
                // sent.
                await context.Request.InputStream.CopyToAsync(Stream.Null).ConfigureAwait(false);
            }

            context.Response.StatusCode = 201;
            return true;
        }
    }
}
