using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.ProGet.Feeds.Rpm;

/// <summary>
/// Stores single &lt;package&gt; elements of repodata XML (primary, filelists, other) in compact form
/// (the element's XML, deflate-compressed) and reads and writes them back.
/// </summary>
internal static class RpmXmlHelper
{
    private const string RpmNamespace = "http://linux.duke.edu/metadata/rpm";

    /// <summary>
    /// Identity of a package element: name, version ("[epoch:]ver[-rel]"), architecture and, for
    /// primary data, the location href.
    /// </summary>
    public readonly record struct PackageInfo(string Name, string Version, string Arch, string? Location);

    /// <summary>
    /// Reads the &lt;package&gt; element the reader is on, leaving the reader on the node after it.
    /// Returns false for an element without name, version or arch, or, when completeOnly is set,
    /// without a location.
    /// </summary>
    public static bool TryGetCompactElement(XmlReader reader, out PackageInfo package, [NotNullWhen(true)] out byte[]? element, bool completeOnly)
    {
        var e = (XElement)XNode.ReadFrom(reader);
        var ns = e.Name.Namespace;
        package = default;
        element = null;

        // primary.xml has <name> and <arch> elements; filelists.xml and other.xml have attributes
        var name = (string?)e.Element(ns + "name") ?? (string?)e.Attribute("name");
        var arch = (string?)e.Element(ns + "arch") ?? (string?)e.Attribute("arch");
        var v = e.Element(ns + "version");
        var location = (string?)e.Element(ns + "location")?.Attribute("href");
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(arch) || v == null || (completeOnly && string.IsNullOrEmpty(location)))
            return false;

        package = new PackageInfo(name, FormatVersion((string?)v.Attribute("epoch"), (string?)v.Attribute("ver"), (string?)v.Attribute("rel")), arch, location);

        using var buffer = new MemoryStream();
        using (var deflate = new DeflateStream(buffer, CompressionLevel.Optimal, true))
        using (var writer = XmlWriter.Create(deflate, new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) }))
        {
            e.WriteTo(writer);
        }
        element = buffer.ToArray();
        return true;
    }

    /// <summary>
    /// Expands a compact element; a prefix-free element is read in the given default namespace.
    /// </summary>
    public static XDocument ToXml(byte[] compact, string defaultNamespace)
    {
        var nsManager = new XmlNamespaceManager(new NameTable());
        nsManager.AddNamespace(string.Empty, defaultNamespace);
        nsManager.AddNamespace("rpm", RpmNamespace);

        using var deflate = new DeflateStream(new MemoryStream(compact), CompressionMode.Decompress);
        using var reader = XmlReader.Create(deflate, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }, new XmlParserContext(null, nsManager, null, XmlSpace.None));
        reader.MoveToContent();
        return new XDocument(XNode.ReadFrom(reader));
    }

    /// <summary>
    /// Writes a compact element into an index being written. A location replaces the element's
    /// location href (so packages point at this server); a name and version replace the element's
    /// own, so the entry matches the one written to primary.xml.
    /// </summary>
    public static void WriteCompactElementToXml(byte[] compact, XmlWriter writer, string defaultNamespace, string? location, bool indent = false, string? name = null, PackageVersion<FullRpmVersion>? version = null)
    {
        var e = ToXml(compact, defaultNamespace).Root!;
        var ns = e.Name.Namespace;

        if (location != null)
        {
            var l = e.Element(ns + "location");
            if (l == null)
                e.Add(l = new XElement(ns + "location"));
            l.SetAttributeValue("href", location);
        }
        if (name != null)
        {
            if (e.Attribute("name") != null)
                e.SetAttributeValue("name", name);
            else
                e.Element(ns + "name")?.SetValue(name);
        }
        if (version != null && e.Element(ns + "version") is { } v)
        {
            var parsed = version.ParsedVersion;
            v.SetAttributeValue("epoch", parsed.Epoch);
            v.SetAttributeValue("ver", parsed.Version.Value ?? string.Empty);
            v.SetAttributeValue("rel", parsed.Release.Value);
        }

        if (indent)
        {
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
            var text = new StringWriter();
            using (var x = XmlWriter.Create(text, settings))
                e.WriteTo(x);
            writer.WriteRaw(text.ToString());
        }
        else
        {
            e.WriteTo(writer);
        }
    }

    private static string FormatVersion(string? epoch, string? ver, string? rel)
    {
        var s = ver ?? string.Empty;
        if (!string.IsNullOrEmpty(rel))
            s += "-" + rel;
        if (!string.IsNullOrEmpty(epoch) && epoch != "0")
            s = epoch + ":" + s;
        return s;
    }
}
