using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// A gem's specification (Gem::Specification). A .gem file is a tar holding metadata.gz, the
/// gzipped YAML of the specification; that compressed YAML is what is stored with the package.
/// The "quick/Marshal.4.8" index serves it as a zlib-compressed Ruby Marshal dump.
/// </summary>
public sealed class RubyGemSpec : IPackageManifest<RubyGemSpec>
{
    /// <summary>
    /// Gem::Specification is marshaled through its _dump/_load methods: the raw data is itself a
    /// Marshal dump of an array of the fields.
    /// </summary>
    internal static readonly IRubyRawDumpConverter Marshaller = new SpecConverter();

    /// <summary>
    /// Converters for the objects nested inside the field array: versions, requirements,
    /// dependencies and platforms.
    /// </summary>
    private static readonly IRubyValueConverter[] NestedConverters = [RubyGemVersionConverter.Instance, RubyGemRequirement.Marshaller, RubyGemDependency.Marshaller, RubyGemPlatform.Marshaller];

    private RubyGemSpec()
    {
    }

    public string Name { get; private init; } = null!;
    public RubyGemVersion Version { get; private init; } = null!;
    /// <summary>
    /// "ruby" for gems that are not built for a particular platform.
    /// </summary>
    public string Platform { get; private init; } = "ruby";
    public string? Summary { get; private init; }
    public string? Description { get; private init; }
    public string? Homepage { get; private init; }
    public object? Email { get; private init; }
    public IReadOnlyList<string> Authors { get; private init; } = [];
    public IReadOnlyList<string> Licenses { get; private init; } = [];
    public IReadOnlyDictionary<string, string> Metadata { get; private init; } = new Dictionary<string, string>();
    public DateTimeOffset CreatedDate { get; private init; }
    public RubyGemRequirement? RequiredRubyVersion { get; private init; }
    public RubyGemRequirement? RequiredRubyGemsVersion { get; private init; }
    public string? RubyGemsVersion { get; private init; }
    public int SpecificationVersion { get; private init; } = 4;
    public IReadOnlyList<RubyGemDependency> Dependencies { get; private init; } = [];
    public IEnumerable<RubyGemDependency> RuntimeDependencies => this.Dependencies.Where(d => d.DependencyType == RubyGemDependencyType.Runtime);
    public IEnumerable<RubyGemDependency> DevelopmentDependencies => this.Dependencies.Where(d => d.DependencyType == RubyGemDependencyType.Development);

    /// <summary>
    /// The platform qualifier is always present, and is "ruby" when the spec names none.
    /// </summary>
    public PackageVersionId PUrl => new(new PackageNameId(FeedType.RubyGems, this.Name, null), this.Version.ToString(), new PUrlQualifier("platform=" + this.Platform));
    public PackageLicenseDeclaration LicenseDeclaration => this.Licenses.Count > 0 ? new PackageLicenseDeclaration.Spdx([.. this.Licenses]) : new PackageLicenseDeclaration.None();
    PackageVersionId? IPackageManifest.PUrl => this.PUrl;
    PackageLicenseDeclaration? IPackageManifest.LicenseDeclaration => this.LicenseDeclaration;

    /// <summary>
    /// Unknown names are looked up in the gemspec metadata. Lists are joined with ", ", and the
    /// method returns false when the resulting value is null.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = name switch
        {
            "name" => this.Name,
            "version" => this.Version.ToString(),
            "platform" => this.Platform,
            "summary" => this.Summary,
            "description" => this.Description,
            "homepage" => this.Homepage,
            "authors" => string.Join(", ", this.Authors),
            "licenses" => string.Join(", ", this.Licenses),
            _ => this.Metadata.GetValueOrDefault(name)
        };
        return value != null;
    }

    /// <summary>
    /// Writes the specification as a zlib-compressed Marshal dump, the form of the
    /// quick/Marshal.4.8/&lt;gem&gt;.gemspec.rz files.
    /// </summary>
    public void WriteCompressed(Stream output)
    {
        // leaveOpen keeps the caller's stream usable. The zlib trailer is written when this stream
        // is disposed at the end of the method.
        using var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true);
        RubyMarshal.Serialize(this, zlib, Marshaller);
    }

    /// <summary>
    /// Reads the stored form: the gzipped YAML of metadata.gz. The allowed flag of the stored
    /// package does not change what is read.
    /// </summary>
    public static RubyGemSpec ReadCompressedYaml(byte[] data, bool? allowed)
    {
        using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        var yaml = new YamlStream();
        yaml.Load(reader);
        // A stream with no documents, or whose first document is not a mapping, is rejected. Later
        // documents are ignored.
        if (yaml.Documents.Count == 0 || yaml.Documents[0].RootNode is not YamlMappingNode root)
            throw new InvalidPackageException("The gem specification is empty.");

        return FromYaml(root);
    }

    public static (RubyGemSpec, byte[]?) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        // leaveOpen leaves packageStream to the caller. Only the first metadata.gz entry is used,
        // and the returned bytes are that entry as stored, still gzipped.
        using var tar = new TarReader(packageStream, leaveOpen: true);
        while (tar.GetNextEntry() is { } entry)
        {
            if (entry.Name == "metadata.gz" && entry.DataStream != null)
            {
                using var buffer = new MemoryStream();
                entry.DataStream.CopyTo(buffer);
                var bytes = buffer.ToArray();
                return (ReadCompressedYaml(bytes, null), bytes);
            }
        }

        throw new InvalidPackageException("The file is not a gem: metadata.gz was not found.");
    }
    public static RubyGemSpec ReadMetadataFromDataRow(IFeedPackageVersionTable row) => ReadCompressedYaml(row.Manifest_Bytes!, null);

    private static RubyGemSpec FromYaml(YamlMappingNode root)
    {
        var name = Scalar(root, "name") ?? throw new InvalidPackageException("The gem specification has no name.");
        // The version is either a mapping with a "version" key (a serialized Gem::Version) or a
        // plain scalar.
        var version = Child(root, "version") is YamlMappingNode v ? Scalar(v, "version") : Scalar(root, "version");

        // Email stays a string array for a YAML list and a string for a scalar. Metadata keeps
        // only scalar-to-scalar pairs, storing a null value as empty. A missing or unparsable date
        // leaves CreatedDate at its default, and specification_version defaults to 4. A dependency
        // type of ":development" or "development" marks a development dependency; anything else,
        // including none, is runtime. A dependency requirement falls back to version_requirements,
        // then to RubyGemRequirement.Default.
        return new RubyGemSpec
        {
            Name = name,
            Version = RubyGemVersion.Parse(version ?? throw new InvalidPackageException("The gem specification has no version.")),
            Platform = Scalar(root, "platform") ?? "ruby",
            Summary = Scalar(root, "summary"),
            Description = Scalar(root, "description"),
            Homepage = Scalar(root, "homepage"),
            Email = Child(root, "email") is YamlSequenceNode emails ? emails.Children.OfType<YamlScalarNode>().Select(e => e.Value).ToArray() : Scalar(root, "email"),
            Authors = Strings(Child(root, "authors")),
            Licenses = Strings(Child(root, "licenses")),
            Metadata = Child(root, "metadata") is YamlMappingNode m
                ? m.Children.Where(c => c.Key is YamlScalarNode && c.Value is YamlScalarNode).ToDictionary(c => ((YamlScalarNode)c.Key).Value!, c => ((YamlScalarNode)c.Value).Value ?? string.Empty)
                : new Dictionary<string, string>(),
            CreatedDate = ParseDate(Scalar(root, "date")),
            RequiredRubyVersion = Requirement(Child(root, "required_ruby_version")),
            RequiredRubyGemsVersion = Requirement(Child(root, "required_rubygems_version")),
            RubyGemsVersion = Scalar(root, "rubygems_version"),
            SpecificationVersion = int.TryParse(Scalar(root, "specification_version"), out var sv) ? sv : 4,
            Dependencies = Child(root, "dependencies") is YamlSequenceNode deps
                ? deps.Children.OfType<YamlMappingNode>().Select(d => new RubyGemDependency(
                    Scalar(d, "name") ?? throw new InvalidPackageException("A gem dependency has no name."),
                    Scalar(d, "type")?.TrimStart(':') == "development" ? RubyGemDependencyType.Development : RubyGemDependencyType.Runtime,
                    Scalar(d, "prerelease") == "true",
                    Requirement(Child(d, "requirement") ?? Child(d, "version_requirements")) ?? RubyGemRequirement.Default)).ToList()
                : []
        };
    }

    private static YamlNode? Child(YamlMappingNode node, string key) => node.Children.TryGetValue(new YamlScalarNode(key), out var value) ? value : null;
    /// <summary>
    /// "~", "null" and non-scalar nodes all count as missing, so a YAML null never becomes the text
    /// "null".
    /// </summary>
    private static string? Scalar(YamlMappingNode node, string key) => Child(node, key) is YamlScalarNode { Value: { } s } && s != "~" && s != "null" ? s : null;
    /// <summary>
    /// A list keeps its non-null scalars, a single non-empty scalar becomes a one-element array,
    /// and anything else gives an empty array.
    /// </summary>
    private static string[] Strings(YamlNode? node) => node switch
    {
        YamlSequenceNode s => s.Children.OfType<YamlScalarNode>().Select(c => c.Value!).Where(c => c != null).ToArray(),
        YamlScalarNode { Value: { Length: > 0 } v } => [v],
        _ => []
    };
    /// <summary>
    /// A Gem::Requirement: requirements is a list of [operator, {version: x}] pairs.
    /// </summary>
    private static RubyGemRequirement? Requirement(YamlNode? node)
    {
        if (node is not YamlMappingNode m || Child(m, "requirements") is not YamlSequenceNode list)
            return null;

        var requirements = new List<RubyGemRequirement>();
        // Each pair must have exactly two items, operator then version. Other entries are skipped.
        foreach (var pair in list.Children.OfType<YamlSequenceNode>().Where(p => p.Children.Count == 2))
        {
            var op = (pair.Children[0] as YamlScalarNode)?.Value;
            // The version may be a mapping with a "version" key or a bare scalar.
            var version = pair.Children[1] is YamlMappingNode vm ? Scalar(vm, "version") : (pair.Children[1] as YamlScalarNode)?.Value;
            if (op != null && version != null && RubyGemRequirement.TryCreate(op, RubyGemVersion.Parse(version)) is { } r)
                requirements.Add(r);
        }

        // Returns null when no pair was usable, so callers can substitute a default.
        return requirements.Count > 0 ? RubyGemRequirement.TryCreate(requirements) : null;
    }
    /// <summary>
    /// Gemspec dates look like "2023-10-05 00:00:00.000000000 Z" (UTC).
    /// </summary>
    private static DateTimeOffset ParseDate(string? s)
    {
        // Only the first 19 characters, or the first 10, are parsed: "2023-10-05
        // 00:00:00.000000000 Z" is read as "2023-10-05 00:00:00" UTC. Input shorter than 10
        // characters or unparsable gives default(DateTimeOffset).
        if (s is { Length: >= 10 } && DateTime.TryParseExact(s.Length >= 19 ? s[..19] : s[..10], s.Length >= 19 ? ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"] : ["yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
            return new DateTimeOffset(d, TimeSpan.Zero);

        return default;
    }

    private sealed class SpecConverter : IRubyRawDumpConverter
    {
        public string ClassName => "Gem::Specification";
        public Type ManagedType => typeof(RubyGemSpec);

        public byte[] DumpRaw(object value, IDictionary<string, object?> variables)
        {
            var spec = (RubyGemSpec)value;
            // These positions are fixed because LoadRaw reads them back by index 0 to 18.
            // Reordering or inserting fields breaks round trips. Positions 10 and 15 are written
            // but never read back.
            object?[] fields =
            [
                spec.RubyGemsVersion ?? "3.0.0",
                spec.SpecificationVersion,
                spec.Name,
                spec.Version,
                spec.CreatedDate,
                spec.Summary,
                spec.RequiredRubyVersion ?? RubyGemRequirement.Default,
                spec.RequiredRubyGemsVersion ?? RubyGemRequirement.Default,
                spec.Platform,
                spec.Dependencies.ToArray(),
                string.Empty, // rubyforge_project, no longer used
                spec.Email,
                spec.Authors.ToArray(),
                spec.Description,
                spec.Homepage,
                true, // has_rdoc
                spec.Platform == "ruby" ? "ruby" : RubyGemPlatform.Parse(spec.Platform),
                spec.Licenses.ToArray(),
                spec.Metadata.ToDictionary(m => (object)m.Key, m => (object?)m.Value)
            ];

            using var buffer = new MemoryStream();
            RubyMarshal.Serialize(fields, buffer, NestedConverters);
            return buffer.ToArray();
        }

        public object LoadRaw(byte[] data, IReadOnlyDictionary<string, object?> variables)
        {
            var fields = (IReadOnlyList<object?>)RubyMarshal.Deserialize(new MemoryStream(data), NestedConverters)!;
            // Missing trailing fields read as null, so shorter arrays still load, with defaults.
            object? field(int i) => i < fields.Count ? fields[i] : null;

            // Platform prefers index 16, the platform object, over the string at index 8. Name and
            // version are required; every other field has a default.
            return new RubyGemSpec
            {
                RubyGemsVersion = field(0)?.ToString(),
                SpecificationVersion = field(1) is int sv ? sv : 4,
                Name = field(2)?.ToString() ?? throw new InvalidDataException("The gem specification has no name."),
                Version = field(3) as RubyGemVersion ?? throw new InvalidDataException("The gem specification has no version."),
                CreatedDate = field(4) is DateTimeOffset date ? date : default,
                Summary = field(5)?.ToString(),
                RequiredRubyVersion = field(6) as RubyGemRequirement,
                RequiredRubyGemsVersion = field(7) as RubyGemRequirement,
                Platform = field(16)?.ToString() ?? field(8)?.ToString() ?? "ruby",
                Dependencies = (field(9) as IEnumerable<object?>)?.OfType<RubyGemDependency>().ToList() ?? [],
                Email = field(11),
                Authors = (field(12) as IEnumerable<object?>)?.Select(a => a?.ToString()).OfType<string>().ToList() ?? [],
                Description = field(13)?.ToString(),
                Homepage = field(14)?.ToString(),
                Licenses = (field(17) as IEnumerable<object?>)?.Select(a => a?.ToString()).OfType<string>().ToList() ?? [],
                Metadata = (field(18) as IReadOnlyDictionary<object, object?>)?.ToDictionary(m => m.Key.ToString()!, m => m.Value?.ToString() ?? string.Empty) ?? new Dictionary<string, string>()
            };
        }
    }
}
