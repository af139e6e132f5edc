/*
 * Writes primary.xml metadata. For each local package it emits name, arch, version, checksum,
 * descriptive text, times, sizes and download location. It then adds a format section of
 * rpm-namespace fields, dependency lists and files. Remote packages are copied from their compact
 * form with the location recomputed. Both paths build the href through GetLocation, so local and
 * remote packages use the same layout.
 */
using System.Xml;

namespace Privobex.ProGet.Feeds.Rpm.Xml;

internal sealed class PrimaryRpmIndexWriter : RpmIndexWriter
{
    protected override string RootElementName => "metadata";
    protected override string DefaultNamespace => "http://linux.duke.edu/metadata/common";

    protected override void WritePackage(ILocalRpmPackage package)
    {
        var xml = this.XmlWriter;
        xml.WriteStartElement("package");
        xml.WriteAttributeString("type", "rpm");
        var local = package;
        xml.WriteElementString("name", package.Name);
        xml.WriteElementString("arch", package.Arch);

        xml.WriteStartElement("version");
        xml.WriteAttributeString("epoch", package.Manifest.Epoch.ToString());
        xml.WriteAttributeString("ver", package.Manifest.Version);
        xml.WriteAttributeString("rel", package.Manifest.Release);
        xml.WriteEndElement();

        // The checksum is written only when a SHA-256 is known. pkgid="YES" marks it as the id
        // that the filelists and other indexes reference.
        if (package.SHA256 != null)
        {
            xml.WriteStartElement("checksum");
            xml.WriteAttributeString("type", "sha256");
            xml.WriteAttributeString("pkgid", "YES");
            xml.WriteValue(new HexString(package.SHA256).ToString());
            xml.WriteEndElement();
        }

        xml.WriteElementString("summary", package.Summary);
        xml.WriteElementString("description", local.RawDescription);
        xml.WriteElementString("packager", local.Packager);
        xml.WriteElementString("url", local.Url);

        xml.WriteStartElement("time");
        // A missing publish time becomes default(DateTime), which ConvertTime turns into
        // -62135596800 seconds.
        xml.WriteAttributeString("file", RpmIndexWriter.ConvertTime(package.Published.GetValueOrDefault()));
        if (local.BuildTime != null)
            xml.WriteAttributeString("build", RpmIndexWriter.ConvertTime(local.BuildTime.Value));
        xml.WriteEndElement();

        xml.WriteStartElement("size");
        xml.WriteAttributeString("package", package.Size.ToString());
        if (local.InstalledSize != null)
            xml.WriteAttributeString("installed", local.InstalledSize.Value.ToString());
        if (local.ArchiveSize != null)
            xml.WriteAttributeString("archive", local.ArchiveSize.Value.ToString());
        xml.WriteEndElement();

        // The version is rebuilt from the manifest fields, with the epoch cast to uint, only to
        // form the download location.
        var version = new PackageVersion<FullRpmVersion>(new FullRpmVersion(package.Manifest.Version, package.Manifest.Release, (uint)package.Manifest.Epoch));
        xml.WriteStartElement("location");
        xml.WriteAttributeString("href", GetLocation(package.Name, version, package.Arch));
        xml.WriteEndElement();

        xml.WriteStartElement("format");
        xml.WriteElementString("license", RpmNS, local.License);
        xml.WriteElementString("vendor", RpmNS, local.Vendor);
        xml.WriteElementString("group", RpmNS, local.Group);
        xml.WriteElementString("buildhost", RpmNS, local.BuildHost);
        xml.WriteElementString("sourcerpm", RpmNS, local.SourceRpm);

        xml.WriteStartElement("header-range", RpmNS);
        xml.WriteAttributeString("start", local.HeaderStart.ToString());
        xml.WriteAttributeString("end", local.HeaderEnd.ToString());
        xml.WriteEndElement();

        // provides is always written, even when it is empty. requires, obsoletes and conflicts are
        // left out when they have no items.
        xml.WriteStartElement("provides", RpmNS);
        foreach (var t in local.Provides)
        {
            writeEntry(xml, t);
        }
        xml.WriteEndElement();

        if (local.Requires.Any())
        {
            xml.WriteStartElement("requires", RpmNS);
            foreach (var t in local.Requires)
            {
                writeEntry(xml, t);
            }

            xml.WriteEndElement();
        }

        if (local.Obsoletes.Any())
        {
            xml.WriteStartElement("obsoletes", RpmNS);
            foreach (var t in local.Obsoletes)
            {
                writeEntry(xml, t);
            }

            xml.WriteEndElement();
        }

        if (local.Conflicts.Any())
        {
            xml.WriteStartElement("conflicts", RpmNS);
            foreach (var t in local.Conflicts)
            {
                writeEntry(xml, t);
            }

            xml.WriteEndElement();
        }

        // The file elements go directly inside format with no wrapper. They use the same ordering
        // as the filelists index.
        if (local.IncludedFiles.Any())
        {
            var files = local.IncludedFiles.OrderBy(f => f.IsDirectory).ThenBy(f => f.Path).ThenBy(f => f.Name);
            foreach (var file in files)
            {
                xml.WriteStartElement("file");
                if (file.IsDirectory)
                    xml.WriteAttributeString("type", "dir");
                xml.WriteValue(file.FullName);
                xml.WriteEndElement();
            }
        }

        xml.WriteEndElement();
        // The first call closes format and the second closes package.
        xml.WriteEndElement(); 

        // Writes one dependency entry, adding attributes only when they have values. The epoch is
        // written whenever a version exists, but ver and rel only when non-empty. Prerequisites
        // get pre="1".
        static void writeEntry(XmlWriter xml, RpmItemInfo t)
        {
            xml.WriteStartElement("entry", RpmNS);
            xml.WriteAttributeString("name", t.Name);
            if (t.FlagText != null)
                xml.WriteAttributeString("flags", t.FlagText);
            if (t.FullVersion != null)
            {
                xml.WriteAttributeString("epoch", t.FullVersion.Epoch.ToString());
                if (!string.IsNullOrEmpty(t.Version))
                    xml.WriteAttributeString("ver", t.Version);
                if (!string.IsNullOrEmpty(t.Release))
                    xml.WriteAttributeString("rel", t.Release);
            }
            if (t.IsPrereq)
                xml.WriteAttributeString("pre", "1");

            xml.WriteEndElement();
        }
    }

    protected override void WritePackage(string name, PackageVersion<FullRpmVersion> version, string arch, byte[] compressedConnectorPackage)
    {
        // The location is recomputed with GetLocation, so it matches the href used for local
        // packages.
        RpmXmlHelper.WriteCompactElementToXml(compressedConnectorPackage, this.XmlWriter, this.DefaultNamespace, GetLocation(name, version, arch), false);
    }

    private static string GetLocation(string name, PackageVersion<FullRpmVersion> version, string arch)
    {
        var eName = Uri.EscapeDataString(name);
        var eVersion = Uri.EscapeDataString(version.ToNormalizedUniqueString());
        var eArch = Uri.EscapeDataString(arch);

        // Each part is URI-escaped, so a space becomes %20. Example: name "foo", arch "noarch" and
        // normalized version V give packages/noarch/foo/foo-V.noarch.rpm.
        return $"packages/{eArch}/{eName}/{eName}-{eVersion}.{eArch}.rpm";
    }
}
