/*
 * Accepts PUT uploads of maven-metadata.xml for an artifact and answers 201 when it completes. It
 * reads the release element and stores it only when three things hold: the feed lets clients
 * manage the release version, the upload is the artifact-level file (no version, no hash
 * extension), and the artifact already has packages. Otherwise the body is read and discarded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.PrivobexLib;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class UpdateMavenMetadataXmlHandler : MavenRequestSubHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
        {
            if (context.Request.HttpMethod != "PUT")
                return false;

            if (!parsedUrl.TryGetNameId(out var nameId) || !string.Equals(parsedUrl.FileName, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackageUpload, feed.FeedId);

            // A null or false setting disables release updates.
            bool updateRelease = feed.FeedConfig.UseClientManagedReleaseVersion == true && parsedUrl.HashExtension == null && parsedUrl.Version == null;
            if (updateRelease && await feed.GetPackagesAsync(nameId, includeConnectors: true).AnyAsync(context.CancellationToken))
            {
                using var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding);
                var metadata = XDocument.Load(reader);
                // Only metadata/versioning/release is used. A missing element or a blank release
                // leaves the stored release unchanged.
                if (metadata.Element("metadata") is XElement root && root.Element("versioning") is XElement versioning && versioning.Element("release") is { } releaseElem)
                {
                    var release = (string)releaseElem;
                    if (!string.IsNullOrWhiteSpace(release))
                        await feed.SetReleaseVersionAsync(nameId, release);
                }
            }
            else
            {
                // The body is still read to the end, so the upload completes and gets the same
                // 201.
                await context.Request.InputStream.CopyToAsync(Stream.Null);
            }

            context.Response.StatusCode = 201;
            return true;
        }
    }
}
