/*
 * Serves maven-metadata.xml for a group and artifact, or its checksum when the path carries a hash
 * extension. It picks the snapshot, plugin or release metadata source from the parsed path, falls
 * back between plugin and release, and includes connector data. The XML is written straight to the
 * response. For a checksum request it is written to memory instead, then hashed and sent as hex
 * text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using static Privobex.PrivobexLib;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class MavenMetadataXmlHandler : MavenRequestSubHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
        {
            // Other methods return false instead of throwing, so a later handler, such as the PUT
            // handler, can take the request.
            switch (context.Request.HttpMethod)
            {
                case "GET":
                case "HEAD":
                    break;
                default:
                    return false;
            }
            // Requests without both a group and an artifact are left to other handlers.
            if (parsedUrl.GroupId == null || parsedUrl.ArtifactId == null)
                return false;

            if (!string.Equals(parsedUrl.FileName, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            var nameId = new PackageNameId(FeedType.Maven2, parsedUrl.ArtifactId, parsedUrl.GroupId);
            XDocument metadata;

            // snapshot?
            if (parsedUrl.Version?.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // The -SNAPSHOT suffix is cut off, so 1.0-SNAPSHOT asks for snapshots with the
                // prefix "1.0".
                metadata = await feed.GetMetadataXmlForSnapshotsAsync(
                    nameId: nameId,
                    versionPrefix: parsedUrl.Version[..^"-SNAPSHOT".Length],
                    includeConnectors: true,
                    cancellationToken: context.CancellationToken
                );
            }
            // plugin?
            else if (parsedUrl.ArtifactId.Equals("plugins") || (parsedUrl.GroupId.Equals("org.codehaus") && parsedUrl.ArtifactId.Equals("mojo")))
            {
                // Plugin metadata is keyed by group and name joined with a dot; for example,
                // org.codehaus and mojo give org.codehaus.mojo. Release metadata is the fallback
                // when this returns null.
                metadata = await feed.GetMetadataXmlForPluginsAsync(nameId.Group + "." + nameId.Name, includeConnectors: true, context.CancellationToken)
                    ?? await feed.GetMetadataXmlForReleaseAsync(nameId, includeConnectors: true, context.CancellationToken);
            }
            // general package
            else
            {
                // This is the plugin branch's order reversed: release first, then plugins if the
                // result is null.
                metadata = await feed.GetMetadataXmlForReleaseAsync(nameId, includeConnectors: true, context.CancellationToken)
                    ?? await feed.GetMetadataXmlForPluginsAsync(nameId.Group + "." + nameId.Name, includeConnectors: true, context.CancellationToken);
            }

            if (metadata == null)
                throw new HttpException(404, "Metadata file was not found.");

            Stream metadataOutputStream;
            if (parsedUrl.HashExtension == null)
            {
                context.Response.ContentType = "text/xml";
                metadataOutputStream = context.Response.OutputStream;
            }
            else
            {
                context.Response.ContentType = "text/plain";
                // A checksum is sent instead of the XML, so the XML is buffered in memory to be
                // hashed.
                metadataOutputStream = new MemoryStream();
            }

            // CloseOutput false stops the writer's disposal from closing the response stream or
            // the memory stream.
            using (var writer = XmlWriter.Create(metadataOutputStream, new XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false, Indent = true }))
            {
                metadata.Save(writer);

                if (parsedUrl.HashExtension != null)
                {
                    // The writer buffers, so it must flush before the stream is rewound and
                    // hashed. Otherwise the hash would cover only part of the XML.
                    writer.Flush();
                    metadataOutputStream.Position = 0;

                    // .sha1, .sha256 and .sha512 pick those hashes, and any other extension gets
                    // MD5.
                    using (var hasher = parsedUrl.HashExtension switch { ".sha1" => HashFactory.GetSHA1(), ".sha256" => HashFactory.GetSHA256(), ".sha512" => HashFactory.GetSHA512(), _ => HashFactory.GetMD5() })
                        context.Response.Output.Write(new HexString(hasher.ComputeHash(metadataOutputStream)).ToString());
                }
            }

            return true;
        }
    }
}
