/*
 * Writes a package's otherdata entry: the same id, name, arch and version header as the filelists
 * writer, followed by one changelog element per log entry. Remote packages are copied from their
 * stored compact form by RpmXmlHelper.
 */
using System;
using System.Linq;
using System.Xml;

namespace Privobex.ProGet.Feeds.Rpm.Xml
{
    internal sealed class OtherRpmIndexWriter : RpmIndexWriter
    {
        protected override string RootElementName => "otherdata";
        protected override string DefaultNamespace => "http://linux.duke.edu/metadata/other";

        protected override void WritePackage(ILocalRpmPackage package)
        {
            var xml = this.XmlWriter;
            xml.WriteStartElement("package");
            xml.WriteAttributeString("pkgid", new HexString(package.SHA256!).ToString());
            xml.WriteAttributeString("name", package.Name);
            xml.WriteAttributeString("arch", package.Arch);

            // The epoch, version and release come from the manifest, as primary.xml gives them.
            xml.WriteStartElement("version");
            xml.WriteAttributeString("epoch", package.Manifest.Epoch.ToString());
            xml.WriteAttributeString("ver", package.Manifest.Version);
            xml.WriteAttributeString("rel", package.Manifest.Release);
            xml.WriteEndElement();

            // Oldest entries come first, because changelog order follows the timestamp ascending.
            var logEntries = package.ChangeLog.OrderBy(e => e.Timestamp);
            foreach (var entry in logEntries)
            {
                xml.WriteStartElement("changelog");
                xml.WriteAttributeString("author", entry.Author);
                // The date is written as whole Unix seconds through ConvertTime.
                xml.WriteAttributeString("date", RpmIndexWriter.ConvertTime(entry.Timestamp));
                xml.WriteValue(entry.Text);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        protected override void WritePackage(string name, PackageVersion<FullRpmVersion> version, string arch, byte[] compressedConnectorPackage)
        {
            // Only the namespace is passed, with no location. The name, version and arch arguments
            // are not used here.
            RpmXmlHelper.WriteCompactElementToXml(compressedConnectorPackage, this.XmlWriter, this.DefaultNamespace, null);
        }
    }
}
