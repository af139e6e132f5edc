/*
 * Writes a package's filelists entry: its SHA-256 id, name, arch, epoch/version/release, and one
 * file element for each path, with directories marked. Remote packages are copied from their
 * stored compact form by RpmXmlHelper instead.
 */
using System.Xml;

namespace Privobex.ProGet.Feeds.Rpm.Xml;

internal class FileListRpmIndexWriter : RpmIndexWriter
{
    protected override string RootElementName => "filelists";
    protected override string DefaultNamespace => "http://linux.duke.edu/metadata/filelists";

    protected override void WritePackage(ILocalRpmPackage package)
    {
        var xml = this.XmlWriter;

        xml.WriteStartElement("package");
        // pkgid is the hex SHA-256, the same value that primary.xml marks as the package id.
        xml.WriteAttributeString("pkgid", new HexString(package.SHA256!).ToString());
        xml.WriteAttributeString("name", package.Name);
        xml.WriteAttributeString("arch", package.Arch);

        xml.WriteStartElement("version");
        xml.WriteAttributeString("epoch", package.Manifest.Epoch.ToString());
        xml.WriteAttributeString("ver", package.Manifest.Version);
        xml.WriteAttributeString("rel", package.Manifest.Release);
        xml.WriteEndElement();

        // Plain files sort before directories because false orders before true. They are then
        // sorted by path and name, so the output order does not depend on the package's own file
        // order.
        var files = package.Files.OrderBy(f => f.IsDirectory).ThenBy(f => f.Path).ThenBy(f => f.Name);
        foreach (var file in files)
        {
            xml.WriteStartElement("file");
            if (file.IsDirectory)
                xml.WriteAttributeString("type", "dir");
            xml.WriteValue(file.FullName);
            xml.WriteEndElement();
        }

        xml.WriteEndElement();
    }
    protected override void WritePackage(string name, PackageVersion<FullRpmVersion> version, string arch, byte[] compressedConnectorPackage)
    {
        RpmXmlHelper.WriteCompactElementToXml(compressedConnectorPackage, this.XmlWriter, this.DefaultNamespace, null, false, name, version);
    }
}
