/*
 * Builds Cargo package metadata from one of three sources: explicit name, version and description
 * values; a JSON registry entry plus an optional API response; or a parsed Cargo.toml table.
 * ReadAndParseMetadataFromPackage pulls Cargo.toml out of a gzipped tar crate and passes its bytes
 * to ParseToml, which feeds the TOML constructor. Each parsing constructor keeps its raw root in a
 * private field so that TryGetProperty can answer lookups for keys that have no typed property.
 * Dependencies are split into normal, dev, build and target groups, each tagged with a section
 * label. The license declaration is derived on demand from License and LicenseFile.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

using Tomlyn;
using Tomlyn.Model;

#nullable enable

namespace Privobex.ProGet.Feeds.Cargo;

/// <summary>
/// https://doc.rust-lang.org/cargo/reference/manifest.html
/// </summary>
public sealed class CargoMetadata : IPackageManifest<CargoMetadata>
{
    /// <summary>
    /// Holds the JsonElement or TomlTable the instance was parsed from, or null when the
    /// string-only constructor was used; TryGetProperty branches on its runtime type.
    /// </summary>
    private readonly object? manifest;

    /// <summary>
    /// Only the version is parsed here, and it can throw if the text is not a valid version; all
    /// four dependency groups start empty, and the other optional properties stay null.
    /// </summary>
    public CargoMetadata(string name, string version, string description)
    {
        this.Name = name;
        this.Version = PackageVersion<SemanticVersion2>.Parse(version);
        this.Description = description;
        this.Dependencies = [];
        this.DevDependencies = [];
        this.BuildDependencies = [];
        this.TargetDependencies = [];
    }

    /// <summary>
    /// root is a registry entry whose required "name" and "vers" strings throw
    /// InvalidPackageException when absent or not strings; apiRoot is only read for the license.
    /// </summary>
    public CargoMetadata(JsonElement root, JsonElement? apiRoot = null)
    {
        this.Name = GetRequiredString(root, "name");
        this.Version = PackageVersion<SemanticVersion2>.Parse(GetRequiredString(root, "vers"));

        this.Description = GetNullableString(root, "description");

        // Resolver is taken from the integer property "v"; a missing or non-integer value leaves
        // it null.
        this.Resolver = root.TryGetProperty("v", out var v) && v.TryGetInt32(out var resolver) ? resolver : null;

        // A feature whose value is JSON null becomes an empty array; any other non-array value
        // makes EnumerateArray throw.
        this.Features = root.TryGetProperty("features", out var features)
            ? features.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.Null ? Array.Empty<string>() : p.Value.EnumerateArray().Select(b => b.GetString()!).ToArray())
            : null;

        this.Features2 = root.TryGetProperty("features2", out var features2)
            ? features2.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.Null ? Array.Empty<string>() : p.Value.EnumerateArray().Select(b => b.GetString()!).ToArray())
            : null;

        this.Links = GetNullableString(root, "links");
        this.RustVersion = GetNullableString(root, "rust_version");

        // the package payload doesn't include license, but the API corresponding to the package does
        // (JSON comes from both endpoints)
        if (apiRoot != null)
        {
            this.License = GetNullableString(apiRoot.Value, "license");
        }

        // The four lists are filled by ParseDependency through this tuple and then exposed as the
        // dependency properties; an entry without a "deps" array leaves every group empty.
        var dependencies = (
            targetDependencies: new List<CargoDependency>(),
            devDependencies: new List<CargoDependency>(),
            buildDependencies: new List<CargoDependency>(),
            dependencies: new List<CargoDependency>()
        );
        if (root.TryGetProperty("deps", out var rawDependencies))
        {
            foreach (var d in rawDependencies.EnumerateArray())
            {
                ParseDependency(d, ref dependencies);
            }
        }

        this.Dependencies = dependencies.dependencies;
        this.DevDependencies = dependencies.devDependencies;
        this.BuildDependencies = dependencies.buildDependencies;
        this.TargetDependencies = dependencies.targetDependencies;

        // Kept so TryGetProperty can read JSON keys that the typed properties do not cover.
        this.manifest = root;
    }

    public CargoMetadata(TomlTable root)
    {
        // The [package] table is required; authors, categories and keywords come back as arrays
        // (or null) while the other fields are optional strings.
        var package = root.GetProperty<TomlTable>("package");
        this.Name = package.GetProperty<string>("name");
        this.Version = PackageVersion<SemanticVersion2>.Parse(package.GetProperty<string>("version"));
        this.Authors = package.GetArrayProperty<string>("authors");
        this.Description = package.GetNullableProperty<string>("description");
        this.Readme = package.GetNullableProperty<string>("readme");
        this.License = package.GetNullableProperty<string>("license");
        this.LicenseFile = package.GetNullableProperty<string>("license-file");
        this.Resolver = package.GetNullableIntProperty("resolver");

        var features = root.GetTable("features");
        // A feature whose value is not a TOML array maps to an empty array; an array holding
        // non-string items makes Cast throw InvalidCastException.
        this.Features = features?.ToDictionary(p => p.Key, p => (p.Value as TomlArray)?.Cast<string>().ToArray() ?? Array.Empty<string>()).AsReadOnly();
        var features2 = root.GetTable("features2");
        this.Features2 = features2?.ToDictionary(p => p.Key, p => (p.Value as TomlArray)?.Cast<string>().ToArray() ?? Array.Empty<string>()).AsReadOnly();

        this.RustVersion = package.GetNullableProperty<string>("rust-version");
        this.Links = package.GetNullableProperty<string>("links");
        this.Categories = package.GetArrayProperty<string>("categories");
        this.Keywords = package.GetArrayProperty<string>("keywords");
        this.Homepage = package.GetNullableProperty<string>("homepage");
        this.Repository = package.GetNullableProperty<string>("repository");

        var dependencies = root.GetTable("dependencies");
        // SelectMany is lazy, so these sequences are rebuilt from the TOML table on every
        // enumeration and any parse error surfaces only when a caller enumerates them; a missing
        // table gives an empty sequence.
        this.Dependencies = dependencies?.SelectMany(ParseDependency) ?? [];

        var devDependencies = root.GetTable("dev-dependencies");
        this.DevDependencies = devDependencies?.SelectMany(ParseDependency) ?? [];

        var buildDependencies = root.GetTable("build-dependencies");
        this.BuildDependencies = buildDependencies?.SelectMany(ParseDependency) ?? [];

        // Each key under [target] is a platform spec whose table holds its own dependency
        // sections, which the local ParseDependency expands with that key as the target.
        var targetDependencies = root.GetTable("target");
        this.TargetDependencies = targetDependencies?.SelectMany(ParseDependency) ?? [];

        this.manifest = root;

        // Turns one table entry into dependencies: a table with nested dependency sections yields
        // one entry per nested item, another table is a detailed spec, and anything else is cast
        // to a version string.
        IEnumerable<CargoDependency> ParseDependency(KeyValuePair<string, object> dependency)
        {
            if (dependency.Value is TomlTable table)
            {
                // The presence of any of these three keys marks the value as a [target.<spec>]
                // table rather than a single detailed dependency.
                if (table.ContainsKey("dependencies") ||
                    table.ContainsKey("dev-dependencies") ||
                    table.ContainsKey("build-dependencies"))
                {
                    var result = new List<CargoDependency>();

                    var directDependencies = table.GetTable("dependencies");
                    if (directDependencies != null)
                    {
                        foreach (var (key, innerObj) in directDependencies)
                        {
                            if (innerObj is TomlTable inner)
                            {
                                // With rename set, the key becomes the package: key "foo" with
                                // rename = "bar" gives name "bar" and package "foo"; an explicit
                                // package value overrides that.
                                result.Add(new CargoDependency(
                                    name: inner.GetNullableProperty<string>("rename") ?? key,
                                    version: inner.GetNullableProperty<string>("version"),
                                    optional: inner.GetBoolProperty("optional"),
                                    package: (inner.GetNullableProperty<string>("package") ?? (inner.ContainsKey("rename") ? key : null)),
                                    target: dependency.Key,
                                    section: "Dependencies"
                                )
                                {
                                    // Registry falls back to "registry-index" when "registry" is
                                    // absent.
                                    DefaultFeatures = inner.GetNullableBoolProperty("default-features"),
                                    Features = inner.GetArrayProperty<string>("features"),
                                    Workspace = inner.GetNullableBoolProperty("workspace"),
                                    Registry = inner.GetNullableProperty<string>("registry") ?? inner.GetNullableProperty<string>("registry-index"),
                                    Path = inner.GetNullableProperty<string>("path"),
                                    Git = inner.GetNullableProperty<string>("git"),
                                    Branch = inner.GetNullableProperty<string>("branch"),
                                    Tag = inner.GetNullableProperty<string>("tag"),
                                    Revision = inner.GetNullableProperty<string>("rev"),
                                });
                            }
                            else
                            {
                                // A plain string entry is the version requirement; a value of any
                                // other non-table type makes this cast throw InvalidCastException.
                                result.Add(new CargoDependency(key, (string)innerObj, false, null, target: dependency.Key, section: "Dependencies"));
                            }
                        }
                    }

                    // Same mapping as the block above, with the section labelled "Dev
                    // Dependencies".
                    var devDependencies = table.GetTable("dev-dependencies");
                    if (devDependencies != null)
                    {
                        foreach (var (key, innerObj) in devDependencies)
                        {
                            if (innerObj is TomlTable inner)
                            {
                                result.Add(new CargoDependency(
                                    name: inner.GetNullableProperty<string>("rename") ?? key,
                                    version: inner.GetNullableProperty<string>("version"),
                                    optional: inner.GetBoolProperty("optional"),
                                    package: (inner.GetNullableProperty<string>("package") ?? (inner.ContainsKey("rename") ? key : null)),
                                    target: dependency.Key,
                                    section: "Dev Dependencies"
                                )
                                {
                                    DefaultFeatures = inner.GetNullableBoolProperty("default-features"),
                                    Features = inner.GetArrayProperty<string>("features"),
                                    Workspace = inner.GetNullableBoolProperty("workspace"),
                                    Registry = inner.GetNullableProperty<string>("registry") ?? inner.GetNullableProperty<string>("registry-index"),
                                    Path = inner.GetNullableProperty<string>("path"),
                                    Git = inner.GetNullableProperty<string>("git"),
                                    Branch = inner.GetNullableProperty<string>("branch"),
                                    Tag = inner.GetNullableProperty<string>("tag"),
                                    Revision = inner.GetNullableProperty<string>("rev"),
                                });
                            }
                            else
                            {
                                result.Add(new CargoDependency(key, (string)innerObj, false, null, target: dependency.Key, section: "Dev Dependencies"));
                            }
                        }
                    }

                    // Same mapping again, with the section labelled "Build Dependencies".
                    var buildDependencies = table.GetTable("build-dependencies");
                    if (buildDependencies != null)
                    {
                        foreach (var (key, innerObj) in buildDependencies)
                        {
                            if (innerObj is TomlTable inner)
                            {
                                result.Add(new CargoDependency(
                                    name: inner.GetNullableProperty<string>("rename") ?? key,
                                    version: inner.GetNullableProperty<string>("version"),
                                    optional: inner.GetBoolProperty("optional"),
                                    package: (inner.GetNullableProperty<string>("package") ?? (inner.ContainsKey("rename") ? key : null)),
                                    target: dependency.Key,
                                    section: "Build Dependencies"
                                )
                                {
                                    DefaultFeatures = inner.GetNullableBoolProperty("default-features"),
                                    Features = inner.GetArrayProperty<string>("features"),
                                    Workspace = inner.GetNullableBoolProperty("workspace"),
                                    Registry = inner.GetNullableProperty<string>("registry") ?? inner.GetNullableProperty<string>("registry-index"),
                                    Path = inner.GetNullableProperty<string>("path"),
                                    Git = inner.GetNullableProperty<string>("git"),
                                    Branch = inner.GetNullableProperty<string>("branch"),
                                    Tag = inner.GetNullableProperty<string>("tag"),
                                    Revision = inner.GetNullableProperty<string>("rev"),
                                });
                            }
                            else
                            {
                                result.Add(new CargoDependency(key, (string)innerObj, false, null, target: dependency.Key, section: "Build Dependencies"));
                            }
                        }
                    }

                    return result;
                }
                else
                {
                    // A detailed dependency outside [target] gets no target or section; name and
                    // package follow the same rename rule as in the target case.
                    return [new CargoDependency(
                        name: table.GetNullableProperty<string>("rename") ?? dependency.Key,
                        version: table.GetNullableProperty<string>("version"),
                        optional: table.GetBoolProperty("optional"),
                        package: (table.GetNullableProperty<string>("package") ?? (table.ContainsKey("rename") ? dependency.Key : null)),
                        target: null,
                        section: null
                    )
                    {
                        DefaultFeatures = table.GetNullableBoolProperty("default-features"),
                        Features = table.GetArrayProperty<string>("features"),
                        Workspace = table.GetNullableBoolProperty("workspace"),
                        Registry = table.GetNullableProperty<string>("registry") ?? table.GetNullableProperty<string>("registry-index"),
                        Path = table.GetNullableProperty<string>("path"),
                        Git = table.GetNullableProperty<string>("git"),
                        Branch = table.GetNullableProperty<string>("branch"),
                        Tag = table.GetNullableProperty<string>("tag"),
                        Revision = table.GetNullableProperty<string>("rev"),
                    }];
                }
            }
            else
            {
                // A bare string such as serde = "1.0" becomes a non-optional dependency whose
                // version requirement is that string.
                return [new CargoDependency(dependency.Key, (string)dependency.Value, false, null, null, null, null)];
            }
        }
    }

    /// <summary>
    /// Combines the Cargo feed type, the crate name and the version text into the package
    /// identifier.
    /// </summary>
    public PackageVersionId PUrl => new(new PackageNameId(FeedType.Cargo, this.Name), this.Version.ToString());

    public string Name { get; }
    public PackageVersion<SemanticVersion2> Version { get; }

    public string[]? Authors { get; }
    public string? Description { get; }
    public string? Readme { get; }
    public IReadOnlyDictionary<string, string[]>? Features { get; }
    public IReadOnlyDictionary<string, string[]>? Features2 { get; }
    public string? Links { get; }
    public string? RustVersion { get; }
    public int? Resolver { get; }
    public string[]? Categories { get; }
    public string[]? Keywords { get; }
    public string? Homepage { get; }
    public string? Repository { get; }

    public IEnumerable<CargoDependency> Dependencies { get; }
    public IEnumerable<CargoDependency> DevDependencies { get; }
    public IEnumerable<CargoDependency> BuildDependencies { get; }
    public IEnumerable<CargoDependency> TargetDependencies { get; }

    public string? License { get; }
    /// <summary>
    /// Settable, so LicenseDeclaration, which is recomputed on every read, reflects any later
    /// change.
    /// </summary>
    public string? LicenseFile { get; set; }

    public PackageLicenseDeclaration LicenseDeclaration => this.GetLicenseDeclaration();

    /// <summary>
    /// Returns the parsed metadata together with the raw Cargo.toml bytes; throws
    /// InvalidPackageException when the archive holds no matching entry.
    /// </summary>
    public static (CargoMetadata, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        using var manifestStream = new MemoryStream();

        // leaveOpen on the gzip stream and IsStreamOwner = false keep packageStream open for the
        // caller after these readers are disposed.
        using (var gzip = new GZipStream(packageStream, CompressionMode.Decompress, true))
        using (var reader = new TarInputStream(gzip, PrivobexLib.UTF8Encoding) { IsStreamOwner = false })
        {
            for (TarEntry? entry = reader.GetNextEntry(); entry is not null; entry = reader.GetNextEntry())
            {
                // Only an entry inside a directory matches, for example "foo-1.0.0/Cargo.toml";
                // the first match is used and the rest of the archive is not read.
                if (entry.Name.EndsWith("/Cargo.toml"))
                {
                    reader.CopyTo(manifestStream);
                    // The array is copied before manifestStream is disposed, so the returned bytes
                    // do not depend on the stream.
                    var b = manifestStream.ToArray();
                    return (ParseToml(b), b);
                }
            }
        }

        throw new InvalidPackageException("Cargo.toml was not found in the crate.");
    }

    /// <summary>
    /// Returns the raw manifest value for a key; an instance built from plain strings has no
    /// manifest and always returns false.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        if (this.manifest is TomlTable tomlManifest)
        {
            if (tomlManifest.TryGetValue(name, out value))
            {
                return true;
            }
            // A key missing at the TOML top level is looked up again inside the [package] table,
            // so "edition" and "dependencies" are both found.
            return tomlManifest.GetTable("package").TryGetValue(name, out value);
        }

        if (this.manifest is JsonElement jsonManifest)
        {
            return TryGetJsonProperty(jsonManifest, name, out value);
        }

        value = null;
        return false;
    }

    private PackageLicenseDeclaration GetLicenseDeclaration()
    {
        if (!string.IsNullOrWhiteSpace(this.License))
        {
            return new PackageLicenseDeclaration.Spdx(this.License);
        }
        else if (!string.IsNullOrWhiteSpace(this.LicenseFile))
        {
            if (this.LicenseFile.StartsWith("http://") || this.LicenseFile.StartsWith("https://"))
            {
                return new PackageLicenseDeclaration.Url(this.LicenseFile);
            }
            else
            {
                return new PackageLicenseDeclaration.File(this.LicenseFile);
            }
        }
        else
        {
            return new PackageLicenseDeclaration.None();
        }
    }

    /// <summary>
    /// The buffer is wrapped read-only; TOML syntax errors and missing required keys surface as
    /// exceptions from here.
    /// </summary>
    private static CargoMetadata ParseToml(byte[] toml)
    {
        var root = TomlSerializer.Deserialize<TomlTable>(new MemoryStream(toml, false));

        return new CargoMetadata(root);
    }

    /// <summary>
    /// Parses the stored manifest bytes as TOML, such as the byte array
    /// ReadAndParseMetadataFromPackage returns, so JSON-only fields such as the API license are not
    /// restored.
    /// </summary>
    public static CargoMetadata ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        return ParseToml(row.Manifest_Bytes);
    }

    /// <summary>
    /// Throws InvalidPackageException naming the property when it is absent or not a JSON string,
    /// so a number or null counts as missing.
    /// </summary>
    internal static string GetRequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var propElem))
            throw new InvalidPackageException("Missing required property: " + name);

        if (propElem.ValueKind != JsonValueKind.String)
            throw new InvalidPackageException("Expected string for property: " + name);

        return propElem.GetString()!;
    }

    /// <summary>
    /// Absent, null and non-string values all give null, so malformed optional fields are silently
    /// dropped.
    /// </summary>
    internal static string? GetNullableString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop))
            return null;

        if (prop.ValueKind == JsonValueKind.String)
            return prop.GetString();

        return null;
    }

    /// <summary>
    /// Requires "kind", "name" and "req"; the section label comes from kind, and an unrecognised
    /// kind is labelled "Target Dependencies".
    /// </summary>
    private static void ParseDependency(JsonElement element, ref (List<CargoDependency> targetDependencies, List<CargoDependency> devDependencies, List<CargoDependency> buildDependencies, List<CargoDependency> dependencies) dependencies)
    {
        var kind = GetRequiredString(element, "kind");
        // explicit_name_in_toml becomes the name and the registry name becomes the package:
        // {"name":"serde","explicit_name_in_toml":"s"} gives name "s", package "serde".
        var dependency = new CargoDependency(
            name: GetNullableString(element, "explicit_name_in_toml") ?? GetRequiredString(element, "name"),
            version: GetRequiredString(element, "req"),
            optional: element.TryGetProperty("optional", out var o) ? o.GetBoolean() : false,
            package: GetNullableString(element, "package") ?? (GetNullableString(element, "explicit_name_in_toml") != null ? GetRequiredString(element, "name") : null),
            target: GetNullableString(element, "target"),
            section: kind == CargoFeed.CargoDependencyKind.normal.ToString() ? "Dependencies"
                : kind == CargoFeed.CargoDependencyKind.dev.ToString() ? "Dev Dependencies"
                : kind == CargoFeed.CargoDependencyKind.build.ToString() ? "Build Dependencies"
                : "Target Dependencies"
        )
        {
            // default_features wins when present, otherwise use_default_features, otherwise false;
            // a non-boolean value makes GetBoolean throw.
            DefaultFeatures = element.TryGetProperty("default_features", out var defaultFeatures) ? defaultFeatures.GetBoolean() : element.TryGetProperty("use_default_features", out var useDefaultFeatures) && useDefaultFeatures.GetBoolean(),
            Features = !element.TryGetProperty("features", out var features) ? null : features.EnumerateArray().Select(p => p.GetString()!).ToArray(),
            Registry = GetNullableString(element, "registry"),
            Git = GetNullableString(element, "git"),
        };

        // A target string routes the entry to the target group whatever its kind, although its
        // section label still comes from kind.
        if (GetNullableString(element, "target") != null)
        {
            dependencies.targetDependencies.Add(dependency);
        }
        else if (kind == CargoFeed.CargoDependencyKind.dev.ToString())
        {
            dependencies.devDependencies.Add(dependency);
        }
        else if (kind == CargoFeed.CargoDependencyKind.build.ToString())
        {
            dependencies.buildDependencies.Add(dependency);
        }
        else
        {
            dependencies.dependencies.Add(dependency);
        }
    }

    /// <summary>
    /// Converts a JSON value to a CLR object: numbers become double and array items that are not
    /// strings become null.
    /// </summary>
    internal static bool TryGetJsonProperty(JsonElement element, string name, [MaybeNullWhen(false)] out object value)
    {
        if (!element.TryGetProperty(name, out var prop))
        {
            value = null;
            return false;
        }

        value = prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Number => prop.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => prop.EnumerateArray().Select(p => p.ValueKind == JsonValueKind.String ? p.GetString() : null).ToArray(),

            _ => null
        };

        // A property that exists but holds an object or JSON null reports false, so {"x": null} is
        // treated the same as a missing "x".
        return value != null;
    }
}
