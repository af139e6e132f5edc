/*
 * Answers GET and HEAD requests for maven-metadata.xml and its checksum variants. For a version
 * ending in "-SNAPSHOT" it builds snapshot metadata. Otherwise it builds release or plugin-group
 * metadata, using the other as a fallback. It then writes the XML, or for a hash extension the hex
 * digest of the serialized XML. Other methods or paths return false so later sub-handlers may try.
 */
using System.Xml.Linq;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class MavenMetadataXmlHandler : MavenRequestSubHandler
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
        {
            switch (context.Request.HttpMethod)
            {
                case "GET":
                case "HEAD":
                    break;

                default:
                    return false;
            }

            // Both group and artifact are needed to form the package name, so paths lacking either
            // are left to other handlers.
            if (parsedUrl.GroupId == null || parsedUrl.ArtifactId == null)
                return false;

            if (!string.Equals(parsedUrl.FileName, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
                return false;

            apiContext.ValidatePrivileges(ProGetSecuredTask.ConnectToFeed, feed.FeedId);

            var nameId = new PackageNameId(FeedType.Maven, parsedUrl.ArtifactId, parsedUrl.GroupId, null);

            XDocument xml;
            if (parsedUrl.Version?.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase) == true)
            {
                // "-SNAPSHOT" is cut off before the call, so "1.2-SNAPSHOT" asks for snapshots of
                // base version "1.2".
                xml = await feed.GetMetadataXmlForSnapshotsAsync(nameId, parsedUrl.Version[0..^"-SNAPSHOT".Length], true, context.CancellationToken);
            }
            else if (parsedUrl.ArtifactId.Equals("plugins") || (parsedUrl.GroupId.Equals("org.codehaus") && parsedUrl.ArtifactId.Equals("mojo")))
            {
                // An artifact named "plugins", or group "org.codehaus" with artifact "mojo", is
                // treated as a plugin group keyed by group and artifact joined with a dot
                // ("org.codehaus.mojo"). Release metadata is the fallback.
                xml = await feed.GetMetadataXmlForPluginsAsync(nameId.Group + "." + nameId.Name, true, context.CancellationToken) ?? await feed.GetMetadataXmlForReleaseAsync(nameId, true, context.CancellationToken);
            }
            else
            {
                // Reverse order of the branch above: release metadata first, then the plugin group
                // as fallback.
                xml = await feed.GetMetadataXmlForReleaseAsync(nameId, true, context.CancellationToken) ?? await feed.GetMetadataXmlForPluginsAsync(nameId.Group + "." + nameId.Name, true, context.CancellationToken);
            }
            if (xml == null)
                throw new HttpException(404, "Metadata file was not found.");

            Stream stream;
            // Plain requests write XML straight to the response. Checksum requests buffer it in
            // memory so the bytes can be hashed.
            if (parsedUrl.HashExtension == null)
            {
                context.Response.ContentType = "text/xml";
                stream = context.Response.OutputStream;
            }
            else
            {
                context.Response.ContentType = "text/plain";
                stream = new MemoryStream();
            }

            // CloseOutput is false so disposing the writer leaves the response stream open. The
            // checksum path uses the same settings, so its digest is taken over the same
            // serialized form the plain request sends.
            using var xw = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false, Indent = true });

            xml.Save(xw);
            if (parsedUrl.HashExtension != null)
            {
                // Flushing pushes the writer's buffered bytes into the memory stream before
                // rewinding. Without it the hash would miss the tail of the XML.
                xw.Flush();
                stream.Position = 0;

                // Any extension other than the three listed, including ".md5", falls back to MD5.
                var hash = parsedUrl.HashExtension switch
                {
                    ".sha1" => HashFactory.GetSHA1(),
                    ".sha256" => HashFactory.GetSHA256(),
                    ".sha512" => HashFactory.GetSHA512(),
                    _ => HashFactory.GetMD5()
                };

                // The digest is sent as hex text, with no file name after it.
                context.Response.Output.Write(new HexString(hash.ComputeHash(stream)).ToString());
            }

            return true;
        }
    }
}
