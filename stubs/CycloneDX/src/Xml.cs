// Stand-in for CycloneDX.Xml.Serializer from the CycloneDX .NET library: reads and writes a bill
// of materials in the CycloneDX XML format (namespace http://cyclonedx.org/schema/bom/1.x).
using System.Xml.Linq;
using CycloneDX.Models;
using static CycloneDX.SpecificationVersionHelpers;

namespace CycloneDX.Xml;

public static class Serializer
{
    private const string NamespacePrefix = "http://cyclonedx.org/schema/bom/";

    public static void Serialize(Bom bom, Stream outputStream)
    {
        ArgumentNullException.ThrowIfNull(bom);
        ArgumentNullException.ThrowIfNull(outputStream);

        XNamespace ns = NamespacePrefix + ToText(bom.SpecVersion);
        // This stub always writes the version attribute as 1, unlike the CycloneDX library, which
        // writes the Bom's Version.
        var root = new XElement(ns + "bom", new XAttribute("version", 1));

        if (bom.Metadata is { } metadata)
        {
            var meta = new XElement(ns + "metadata");
            if (metadata.Timestamp is { } timestamp)
                meta.Add(new XElement(ns + "timestamp", timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")));
            if (metadata.Tools is { } tools)
            {
                // Before 1.5 tools are a plain list; from 1.5 they are described as components.
                if (bom.SpecVersion < SpecificationVersion.v1_5)
                    meta.Add(new XElement(ns + "tools", (tools.Tools ?? []).Select(t => new XElement(ns + "tool", Elements(ns, ("vendor", t.Vendor), ("name", t.Name), ("version", t.Version))))));
                else
                    meta.Add(new XElement(ns + "tools", new XElement(ns + "components", (tools.Components ?? []).Select(c => WriteComponent(ns, c)))));
            }
            if (metadata.Component is { } component)
                meta.Add(WriteComponent(ns, component));
            root.Add(meta);
        }

        if (bom.Components is { } components)
            root.Add(new XElement(ns + "components", components.Select(c => WriteComponent(ns, c))));
        if (bom.ExternalReferences is { } references)
            root.Add(WriteReferences(ns, references));

        new XDocument(root).Save(outputStream);
    }

    public static Bom Deserialize(Stream xmlStream)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);

        var root = XDocument.Load(xmlStream).Root ?? throw new FormatException("The CycloneDX XML document is empty.");
        var nsName = root.Name.NamespaceName;
        var bom = new Bom
        {
            SpecVersion = (nsName.StartsWith(NamespacePrefix, StringComparison.Ordinal) ? Parse(nsName[NamespacePrefix.Length..]) : null) ?? SpecificationVersion.v1_7
        };

        if (Child(root, "metadata") is { } meta)
        {
            bom.Metadata = new Metadata
            {
                Timestamp = Child(meta, "timestamp") is { } ts && DateTime.TryParse(ts.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var t) ? t : null,
                Component = Child(meta, "component") is { } c ? ReadComponent(c) : null!
            };
            if (Child(meta, "tools") is { } tools)
            {
                bom.Metadata.Tools = new ToolChoices
                {
                    Tools = [.. Children(tools, "tool").Select(t => new Tool { Vendor = Text(t, "vendor"), Name = Text(t, "name"), Version = Text(t, "version") })],
                    Components = Child(tools, "components") is { } toolComponents ? [.. Children(toolComponents, "component").Select(ReadComponent)] : null
                };
            }
        }

        if (Child(root, "components") is { } components)
            bom.Components = [.. Children(components, "component").Select(ReadComponent)];
        if (Child(root, "externalReferences") is { } references)
            bom.ExternalReferences = ReadReferences(references);

        return bom;
    }

    private static XElement WriteComponent(XNamespace ns, Component c)
    {
        var element = new XElement(ns + "component");
        if (c.Type != Component.Classification.Null)
            element.Add(new XAttribute("type", ToToken(c.Type)));
        if (c.BomRef != null)
            element.Add(new XAttribute("bom-ref", c.BomRef));
        if (c.Manufacturer != null)
            element.Add(new XElement(ns + "manufacturer", Elements(ns, ("name", c.Manufacturer.Name))));
        element.Add(Elements(ns, ("author", c.Author), ("publisher", c.Publisher), ("group", c.Group), ("name", c.Name), ("version", c.Version), ("description", c.Description), ("scope", c.Scope is { } s ? ToToken(s) : null)));
        if (c.Hashes != null)
            element.Add(new XElement(ns + "hashes", c.Hashes.Select(h => new XElement(ns + "hash", new XAttribute("alg", h.Alg ?? ""), h.Content))));
        if (c.Licenses != null)
            element.Add(new XElement(ns + "licenses", c.Licenses.Select(l => WriteLicense(ns, l))));
        element.Add(Elements(ns, ("copyright", c.Copyright), ("cpe", c.Cpe), ("purl", c.Purl)));
        if (c.ExternalReferences != null)
            element.Add(WriteReferences(ns, c.ExternalReferences));
        element.Add(Raw(ns, c.Pedigree), Raw(ns, c.Evidence), Raw(ns, c.ReleaseNotes));
        return element;
    }

    private static XElement WriteLicense(XNamespace ns, LicenseChoice choice)
    {
        var license = new XElement(ns + "license", Elements(ns, ("id", choice.License?.Id)));
        if (choice.License?.Text is { } text)
        {
            var textElement = new XElement(ns + "text", text.Content);
            if (text.ContentType != null)
                textElement.Add(new XAttribute("content-type", text.ContentType));
            if (text.Encoding != null)
                textElement.Add(new XAttribute("encoding", text.Encoding));
            license.Add(textElement);
        }
        return license;
    }

    private static XElement WriteReferences(XNamespace ns, IEnumerable<ExternalReference> references)
        => new(ns + "externalReferences", references.Select(r => new XElement(ns + "reference", new XAttribute("type", ToToken(r.Type)), Elements(ns, ("url", r.Url), ("comment", r.Comment)))));

    /// <summary>
    /// An element kept from the XML read, moved into the namespace of the document written.
    /// </summary>
    private static XElement? Raw(XNamespace ns, PassThroughElement? element)
    {
        if (element?.Xml == null)
            return null;

        var copy = new XElement(element.Xml);
        foreach (var e in copy.DescendantsAndSelf())
            e.Name = ns + e.Name.LocalName;
        return copy;
    }

    private static Component ReadComponent(XElement e) => new()
    {
        Type = FromToken<Component.Classification>(e.Attribute("type")?.Value) ?? Component.Classification.Null,
        BomRef = e.Attribute("bom-ref")?.Value,
        Manufacturer = Child(e, "manufacturer") is { } m ? new OrganizationalEntity { Name = Text(m, "name") } : null,
        Author = Text(e, "author"),
        Publisher = Text(e, "publisher"),
        Group = Text(e, "group"),
        Name = Text(e, "name"),
        Version = Text(e, "version"),
        Description = Text(e, "description"),
        Scope = FromToken<Component.ComponentScope>(Text(e, "scope")),
        Hashes = Child(e, "hashes") is { } hashes ? [.. Children(hashes, "hash").Select(h => new Hash { Alg = h.Attribute("alg")?.Value, Content = h.Value })] : null,
        Licenses = Child(e, "licenses") is { } licenses ? [.. Children(licenses, "license").Select(ReadLicense)] : null,
        Copyright = Text(e, "copyright"),
        Cpe = Text(e, "cpe"),
        Purl = Text(e, "purl")!,
        ExternalReferences = Child(e, "externalReferences") is { } references ? ReadReferences(references) : null,
        Pedigree = Child(e, "pedigree") is { } p ? new Pedigree { Xml = p } : null,
        Evidence = Child(e, "evidence") is { } ev ? new Evidence { Xml = ev } : null,
        ReleaseNotes = Child(e, "releaseNotes") is { } n ? new ReleaseNotes { Xml = n } : null
    };

    private static LicenseChoice ReadLicense(XElement license) => new()
    {
        License = new License
        {
            Id = Text(license, "id"),
            Text = Child(license, "text") is { } text ? new AttachedText { ContentType = text.Attribute("content-type")?.Value, Encoding = text.Attribute("encoding")?.Value, Content = text.Value } : null
        }
    };

    private static List<ExternalReference> ReadReferences(XElement references)
        => [.. Children(references, "reference").Select(r => new ExternalReference { Url = Text(r, "url"), Comment = Text(r, "comment"), Type = FromToken<ExternalReference.ExternalReferenceType>(r.Attribute("type")?.Value) ?? ExternalReference.ExternalReferenceType.Other })];

    // Elements are matched by local name, so every version's namespace reads the same way.
    private static XElement? Child(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    private static IEnumerable<XElement> Children(XElement parent, string name) => parent.Elements().Where(e => e.Name.LocalName == name);
    private static string? Text(XElement parent, string name) => Child(parent, name)?.Value;

    /// <summary>Null values are left out.</summary>
    private static IEnumerable<XElement> Elements(XNamespace ns, params (string Name, string? Value)[] values)
        => values.Where(v => v.Value != null).Select(v => new XElement(ns + v.Name, v.Value));
}
