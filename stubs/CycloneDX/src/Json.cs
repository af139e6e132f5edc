// Stand-in for CycloneDX.Json.Serializer from the CycloneDX .NET library: reads and writes a bill
// of materials in the CycloneDX JSON format.
using System.Text.Json;
using System.Text.Json.Nodes;
using CycloneDX.Models;
using static CycloneDX.SpecificationVersionHelpers;

namespace CycloneDX.Json;

public static class Serializer
{
    public static async Task SerializeAsync(Bom bom, Stream outputStream)
    {
        ArgumentNullException.ThrowIfNull(bom);
        ArgumentNullException.ThrowIfNull(outputStream);

        // This stub always writes the version as 1, unlike the CycloneDX library, which writes the
        // Bom's Version.
        var root = new JsonObject
        {
            ["bomFormat"] = "CycloneDX",
            ["specVersion"] = ToText(bom.SpecVersion),
            ["version"] = 1
        };

        if (bom.Metadata is { } metadata)
        {
            var meta = new JsonObject();
            if (metadata.Timestamp is { } timestamp)
                meta["timestamp"] = timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            if (metadata.Tools is { } tools)
            {
                // Before 1.5 tools are a plain list; from 1.5 they are described as components.
                if (bom.SpecVersion < SpecificationVersion.v1_5)
                    meta["tools"] = new JsonArray([.. (tools.Tools ?? []).Select(WriteTool)]);
                else
                    meta["tools"] = new JsonObject { ["components"] = new JsonArray([.. (tools.Components ?? []).Select(WriteComponent)]) };
            }
            if (metadata.Component is { } component)
                meta["component"] = WriteComponent(component);
            root["metadata"] = meta;
        }

        if (bom.Components is { } components)
            root["components"] = new JsonArray([.. components.Select(WriteComponent)]);
        if (bom.ExternalReferences is { } references)
            root["externalReferences"] = WriteReferences(references);

        await JsonSerializer.SerializeAsync(outputStream, root, new JsonSerializerOptions { WriteIndented = true }).ConfigureAwait(false);
    }

    public static async Task<Bom> DeserializeAsync(Stream jsonStream)
    {
        ArgumentNullException.ThrowIfNull(jsonStream);

        var root = (await JsonNode.ParseAsync(jsonStream).ConfigureAwait(false)) as JsonObject ?? throw new FormatException("A CycloneDX JSON document must be an object.");
        var bom = new Bom { SpecVersion = Parse(Str(root["specVersion"])) ?? SpecificationVersion.v1_7 };

        if (root["metadata"] is JsonObject meta)
        {
            bom.Metadata = new Metadata
            {
                Timestamp = Str(meta["timestamp"]) is { } ts && DateTime.TryParse(ts, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var t) ? t : null,
                Component = meta["component"] is JsonObject c ? ReadComponent(c) : null!
            };
            if (meta["tools"] is JsonArray toolList)
                bom.Metadata.Tools = new ToolChoices { Tools = [.. toolList.OfType<JsonObject>().Select(t => new Tool { Vendor = Str(t["vendor"]), Name = Str(t["name"]), Version = Str(t["version"]) })] };
            else if (meta["tools"] is JsonObject toolChoices)
                bom.Metadata.Tools = new ToolChoices { Components = [.. (toolChoices["components"] as JsonArray ?? []).OfType<JsonObject>().Select(ReadComponent)] };
        }

        if (root["components"] is JsonArray components)
            bom.Components = [.. components.OfType<JsonObject>().Select(ReadComponent)];
        if (root["externalReferences"] is JsonArray references)
            bom.ExternalReferences = ReadReferences(references);

        return bom;
    }

    private static JsonObject WriteTool(Tool tool) => Object(("vendor", tool.Vendor), ("name", tool.Name), ("version", tool.Version));

    private static JsonObject WriteComponent(Component c)
    {
        var obj = Object(("type", c.Type == Component.Classification.Null ? null : ToToken(c.Type)), ("bom-ref", c.BomRef));
        if (c.Manufacturer != null)
            obj["manufacturer"] = Object(("name", c.Manufacturer.Name));
        Add(obj, ("author", c.Author), ("publisher", c.Publisher), ("group", c.Group), ("name", c.Name), ("version", c.Version), ("description", c.Description), ("scope", c.Scope is { } s ? ToToken(s) : null));
        if (c.Hashes != null)
            obj["hashes"] = new JsonArray([.. c.Hashes.Select(h => Object(("alg", h.Alg), ("content", h.Content)))]);
        if (c.Licenses != null)
            obj["licenses"] = new JsonArray([.. c.Licenses.Select(WriteLicense)]);
        Add(obj, ("copyright", c.Copyright), ("cpe", c.Cpe), ("purl", c.Purl));
        if (c.ExternalReferences != null)
            obj["externalReferences"] = WriteReferences(c.ExternalReferences);
        AddRaw(obj, "pedigree", c.Pedigree);
        AddRaw(obj, "evidence", c.Evidence);
        AddRaw(obj, "releaseNotes", c.ReleaseNotes);
        return obj;
    }

    private static JsonObject WriteLicense(LicenseChoice choice)
    {
        var license = Object(("id", choice.License?.Id));
        if (choice.License?.Text is { } text)
            license["text"] = Object(("contentType", text.ContentType), ("encoding", text.Encoding), ("content", text.Content));
        return new JsonObject { ["license"] = license };
    }

    private static JsonArray WriteReferences(IEnumerable<ExternalReference> references)
        => new([.. references.Select(r => Object(("url", r.Url), ("comment", r.Comment), ("type", ToToken(r.Type))))]);

    private static Component ReadComponent(JsonObject obj) => new()
    {
        Type = FromToken<Component.Classification>(Str(obj["type"])) ?? Component.Classification.Null,
        BomRef = Str(obj["bom-ref"]),
        Manufacturer = obj["manufacturer"] is JsonObject m ? new OrganizationalEntity { Name = Str(m["name"]) } : null,
        Author = Str(obj["author"]),
        Publisher = Str(obj["publisher"]),
        Group = Str(obj["group"]),
        Name = Str(obj["name"]),
        Version = Str(obj["version"]),
        Description = Str(obj["description"]),
        Scope = FromToken<Component.ComponentScope>(Str(obj["scope"])),
        Hashes = obj["hashes"] is JsonArray hashes ? [.. hashes.OfType<JsonObject>().Select(h => new Hash { Alg = Str(h["alg"]), Content = Str(h["content"]) })] : null,
        Licenses = obj["licenses"] is JsonArray licenses ? [.. licenses.OfType<JsonObject>().Select(ReadLicense)] : null,
        Copyright = Str(obj["copyright"]),
        Cpe = Str(obj["cpe"]),
        Purl = Str(obj["purl"])!,
        ExternalReferences = obj["externalReferences"] is JsonArray references ? ReadReferences(references) : null,
        Pedigree = obj["pedigree"] is { } p ? new Pedigree { Json = p.ToJsonString() } : null,
        Evidence = obj["evidence"] is { } e ? new Evidence { Json = e.ToJsonString() } : null,
        ReleaseNotes = obj["releaseNotes"] is { } n ? new ReleaseNotes { Json = n.ToJsonString() } : null
    };

    private static LicenseChoice ReadLicense(JsonObject obj)
    {
        if (obj["license"] is not JsonObject license)
            return new LicenseChoice();

        return new LicenseChoice
        {
            License = new License
            {
                Id = Str(license["id"]),
                Text = license["text"] is JsonObject text ? new AttachedText { ContentType = Str(text["contentType"]), Encoding = Str(text["encoding"]), Content = Str(text["content"]) } : null
            }
        };
    }

    private static List<ExternalReference> ReadReferences(JsonArray references)
        => [.. references.OfType<JsonObject>().Select(r => new ExternalReference { Url = Str(r["url"]), Comment = Str(r["comment"]), Type = FromToken<ExternalReference.ExternalReferenceType>(Str(r["type"])) ?? ExternalReference.ExternalReferenceType.Other })];

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static JsonObject Object(params (string Name, string? Value)[] properties)
    {
        var obj = new JsonObject();
        Add(obj, properties);
        return obj;
    }

    /// <summary>Null values are left out.</summary>
    private static void Add(JsonObject obj, params (string Name, string? Value)[] properties)
    {
        foreach (var (name, value) in properties)
        {
            if (value != null)
                obj[name] = value;
        }
    }

    private static void AddRaw(JsonObject obj, string name, PassThroughElement? element)
    {
        if (element?.Json != null)
            obj[name] = JsonNode.Parse(element.Json);
    }
}
