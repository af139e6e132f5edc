/*
 * Builds a read-only model of a Composer package from its composer.json, either pulled out of a
 * zip package or read from stored manifest bytes of a feed data row. Both static readers parse the
 * JSON and pass its root to the private constructor, which extracts required fields (vendor/name
 * and version), optional metadata, licenses, support links and six dependency maps. The readers
 * ask for a clone of the root, so arbitrary manifest properties stay queryable through
 * IPackageManifest.TryGetProperty after the JsonDocument is disposed. Small static helpers do the
 * tolerant JSON lookups, and a file-name regex supplies a fallback version.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Composer;

public sealed partial class ComposerManifest : IPackageManifest<ComposerManifest>, IPackageManifest
{
    /// <summary>
    /// Backs IPackageManifest.TryGetProperty; set once at the end of the constructor, either to a
    /// lookup over a cloned root or to a lambda that always returns null.
    /// </summary>
    private readonly Func<string, object?> getProperty;

    /// <summary>
    /// Passes cloneElement false, so a manifest built here answers every TryGetProperty call with
    /// false.
    /// </summary>
    public ComposerManifest(JsonElement root, string version)
        : this(root, version, false)
    {
    }

    public string[] Keywords { get; } = [];
    public string[] License { get; } = [];
    public ComposerAuthor[] Authors { get; } = [];
    public ComposerDependency[] Dependencies { get; } = [];
    public ComposerDependency[] DevDependencies { get; } = [];
    public ComposerDependency[] ConflictDependencies { get; } = [];
    public ComposerDependency[] ReplaceDependencies { get; } = [];
    public ComposerDependency[] ProvideDependencies { get; } = [];
    public ComposerDependency[] SuggestedDependencies { get; } = [];

    /// <summary>
    /// Used by both static readers with cloneElement true; any malformed required field throws
    /// InvalidPackageException before later fields are read.
    /// </summary>
    private ComposerManifest(JsonElement root, string version, bool cloneElement)
    {
        // Extract the composer name (i.e. group/name)
        var fullName = GetInternal(root, "name");
        // Splits on the first slash, so "acme/tools" gives Group "acme" and Name "tools", while
        // "a/b/c" gives Group "a" and Name "b/c"; a name with no slash is rejected.
        int index = fullName.IndexOf('/');
        if (index == -1)
            throw new InvalidPackageException("Invalid name: " + fullName);

        this.Group = fullName.Substring(0, index);
        this.Name = fullName.Substring(index + 1);

        // Extract the version number
        string? versionStr = GetProperty(root, "version");
        // The manifest's own version wins; the caller's version is only a fallback when the
        // property is absent, blank or not a string.
        if (string.IsNullOrWhiteSpace(versionStr))
            versionStr = version;

        if (string.IsNullOrWhiteSpace(versionStr))
            throw new InvalidPackageException("Cannot extract package version. Ensure the package version is included in the manifest or the filename,");

        // TrimStart removes every leading 'v', so "v1.2.3" parses as "1.2.3".
        this.Version = PackageVersion<ComposerVersion>.Parse(versionStr.TrimStart('v'));

        // Extract the remainder of the properties
        this.Description = GetProperty(root, "description");
        this.PackageType = Privobex.AH.CoalesceString(GetProperty(root, "type"), ComposerPackageType.library.ToString());
        this.Keywords = [.. GetArrayItems(root, "keywords").Select(p => p.GetString())];
        this.Homepage = GetProperty(root, "homepage");
        this.Readme = GetProperty(root, "readme");
        this.Authors = [.. GetArrayItems(root, "authors").Select(a => new ComposerAuthor { Name = GetInternal(a, "name"), Email = GetProperty(a, "email"), Homepage = GetProperty(a, "homepage"), Role = GetProperty(a, "role") })];
        this.Published = Privobex.AH.ParseDate(GetProperty(root, "time"));

        // A JSON null or undefined license is treated like a missing one, leaving License empty
        // instead of throwing in GetString.
        if (root.TryGetProperty("license", out var license) && license.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            if (license.ValueKind == JsonValueKind.Array)
            {
                this.License = [.. license.EnumerateArray().Select(l => l.GetString()!)];
            }
            else if (license.ValueKind == JsonValueKind.String)
            {
                this.License = [license.GetString()!];
            }
            else
            {
                // Any other kind, such as a number or object, also yields no licenses rather than
                // an error.
                this.License = [];
            }
        }
        else
        {
            this.License = [];
        }

        if (root.TryGetProperty("support", out var supportElement))
        {
            this.Support = new ComposerSupport
            {
                Email = GetProperty(supportElement, "email"),
                Issues = GetProperty(supportElement, "issues"),
                Forum = GetProperty(supportElement, "forum"),
                Wiki = GetProperty(supportElement, "wiki"),
                Irc = GetProperty(supportElement, "irc"),
                Source = GetProperty(supportElement, "source"),
                Docs = GetProperty(supportElement, "docs"),
                Rss = GetProperty(supportElement, "rss"),
                Chat = GetProperty(supportElement, "chat"),
                Security = GetProperty(supportElement, "security")
            };
        }

        this.Dependencies = [.. GetDependencies(root, "require")];
        this.DevDependencies = [.. GetDependencies(root, "require-dev")];
        this.ConflictDependencies = [.. GetDependencies(root, "conflict")];
        this.ReplaceDependencies = [.. GetDependencies(root, "replace")];
        this.ProvideDependencies = [.. GetDependencies(root, "provide")];
        this.SuggestedDependencies = [.. GetDependencies(root, "suggest")];

        // Bin accepts either a single path string or an array; any other kind leaves Bin null,
        // unlike License, which falls back to an empty array.
        if (root.TryGetProperty("bin", out var binElement) && binElement.ValueKind != JsonValueKind.Null)
        {
            if (binElement.ValueKind == JsonValueKind.Array)
            {
                this.Bin = [.. GetArrayItems(root, "bin").Select(b => b.GetString()!)];
            }
            else if (binElement.ValueKind == JsonValueKind.String)
            {
                this.Bin = [binElement.GetString()!];
            }
        }

        // DistUrl is set only when dist is an object whose url is a string; otherwise it stays
        // null.
        if (root.TryGetProperty("dist", out var dist) && dist.ValueKind == JsonValueKind.Object && dist.TryGetProperty("url", out var distUrl) && distUrl.ValueKind == JsonValueKind.String)
        {
            this.DistUrl = distUrl.GetString();
        }

        if (root.TryGetProperty("autoload", out var autoLoad))
        {
            // The autoload and extra sections are kept as raw JSON text because their shape
            // varies.
            this.AutoLoadJson = autoLoad.GetRawText();
        }

        if (root.TryGetProperty("extra", out var extra))
        {
            this.ExtraJson = extra.GetRawText();
        }

        // Callers dispose the JsonDocument right after construction, so the clone is needed to
        // keep the root element valid for later lookups by the lambda.
        if (cloneElement)
        {
            var clone = root.Clone();
            this.getProperty = name => GetProperty(clone, name, out var value) ? value : null;
        }
        else
        {
            this.getProperty = name => null;
        }
    }

    /// <summary>
    /// Builds the package identity from Name, Group and the normalized version string.
    /// </summary>
    public PackageVersionId PUrl => new(new PackageNameId(FeedType.Composer, this.Name, this.Group), this.Version.ToString());

    public string Group { get; }
    public string Name { get; }
    public PackageVersion<ComposerVersion> Version { get; }
    public string? PackageType { get; }
    public string? Description { get; }
    public string? Homepage { get; }
    public string? Readme { get; }
    public DateTime? Published { get; }
    public ComposerSupport? Support { get; }
    public PackageLicenseDeclaration LicenseDeclaration => this.License.Length > 0 ? new PackageLicenseDeclaration.Spdx(this.License) : new PackageLicenseDeclaration.None();
    public string[]? Bin { get; }
    public string? DistUrl { get; }
    public string? AutoLoadJson { get; }
    public string? ExtraJson { get; }

    static (ComposerManifest, byte[]) IPackageManifest<ComposerManifest>.ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata? context)
    {
        ArgumentNullException.ThrowIfNull(packageStream);

        string? manifestPath = null;
        try
        {
            // leaveOpen keeps the caller's stream open after the archive is disposed.
            using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);

            // Matches composer.json by file name, ignoring case, and picks the shortest full path,
            // so a root "composer.json" beats "vendor/x/composer.json".
            var manifestEntry = archive.Entries
                .Where(z => z.Name.Equals("composer.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(z => z.FullName.Length)
                .FirstOrDefault() ?? throw new InvalidPackageException("Package is missing a composer manifest.");

            manifestPath = manifestEntry.FullName;
            using var manifestStream = manifestEntry.Open();
            using var buffer = new MemoryStream();
            manifestStream.CopyTo(buffer);
            buffer.Position = 0;
            // The exact manifest bytes are returned with the parsed manifest so they can be stored
            // and reparsed later by ReadMetadataFromDataRow.
            var manifestBytes = buffer.ToArray();

            using var json = JsonDocument.Parse(manifestBytes);
            // The context version may be null; the constructor then requires a version in the
            // manifest itself.
            var manifest = new ComposerManifest(json.RootElement, GetVersionFromContext(context)!, cloneElement: true);
            return (manifest, manifestBytes);
        }
        catch (Exception exception)
        {
            // Every failure, including InvalidPackageException from the constructor, is rewrapped
            // with the manifest path, or "File" when no entry had been found yet.
            throw new InvalidPackageException($"Error parsing \"{manifestPath ?? "File"}\" as a Composer manifest file ({exception.Message}).", exception);
        }
    }

    static ComposerManifest IPackageManifest<ComposerManifest>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (row.Manifest_Bytes is null)
            throw new InvalidPackageException("Package data row has no Manifest bytes.");

        using var json = JsonDocument.Parse(row.Manifest_Bytes);
        // The stored package version is the fallback when the saved manifest has none.
        var manifest = new ComposerManifest(json.RootElement, row.Package_Version, cloneElement: true);
        return manifest;
    }

    bool IPackageManifest.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        // Null from the lookup, meaning missing or an unsupported JSON kind, becomes false.
        value = getProperty(name);
        return value is not null;
    }

    /// <summary>
    /// The greedy prefix makes the match use the last hyphen followed by a three-part version:
    /// "vendor-pkg-1.2.3-beta.zip" captures "1.2.3-beta".
    /// </summary>
    [GeneratedRegex(@".+-(?<1>[0-9]+\.[0-9]+\.[0-9]+.*)\.zip", RegexOptions.ExplicitCapture)]
    private static partial Regex FileNameRegex();

    /// <summary>
    /// Strict lookup for required fields: a missing or non-string value throws
    /// InvalidPackageException.
    /// </summary>
    internal static string GetInternal(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            throw new InvalidPackageException("Missing required property: " + name);

        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidPackageException("Expected string for property: " + name);

        return value.GetString()!;
    }

    /// <summary>
    /// Lenient lookup: a missing or non-string value, such as a number, gives null.
    /// </summary>
    internal static string? GetProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.String)
            return value.GetString()!;

        return null;
    }

    /// <summary>
    /// Yields nothing when the property is missing or not an array, so callers can project the
    /// result without checks.
    /// </summary>
    internal static IEnumerable<JsonElement> GetArrayItems(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var item in value.EnumerateArray())
            yield return item;
    }

    /// <summary>
    /// Reads a Composer package-to-constraint map; entries whose value is not a string are skipped,
    /// so {"php": "&gt;=8.1", "x": 5} yields only php.
    /// </summary>
    internal static IEnumerable<ComposerDependency> GetDependencies(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
            yield break;

        foreach (var item in value.EnumerateObject())
        {
            if (item.Value.ValueKind == JsonValueKind.String)
                yield return new ComposerDependency(item.Name, item.Value.GetString()!);
        }
    }

    /// <summary>
    /// Generic lookup for TryGetProperty: strings, numbers as double, booleans, and arrays as
    /// string arrays; objects and nulls give false.
    /// </summary>
    internal static bool GetProperty(JsonElement element, string name, [MaybeNullWhen(false)] out object? value)
    {
        if (!element.TryGetProperty(name, out var v))
        {
            value = null;
            return false;
        }

        value = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()!,
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => v.EnumerateArray().Select(p => p.GetString()).ToArray(),
            _ => null
        };

        return value is not null;
    }

    /// <summary>
    /// Prefers the version in the package URL, then a version parsed from the file name, otherwise
    /// null.
    /// </summary>
    internal static string? GetVersionFromContext(PackageInstallMetadata? context)
    {
        if (!string.IsNullOrWhiteSpace(context?.PUrl?.Version))
            return context.PUrl.Version;

        if (!string.IsNullOrWhiteSpace(context?.FileName))
        {
            var match = FileNameRegex().Match(context.FileName);
            if (match.Success)
                return match.Groups[1].Value;
        }

        return null;
    }

    public enum ComposerPackageType
    {
        library,
        project,
        metapackage,
        /// <summary>
        /// The Description attributes hold the hyphenated Composer spellings that differ from the
        /// member names.
        /// </summary>
        [Description("composer-plugin")]
        composerPlugin,
        [Description("php-ext")]
        phpExt,
        [Description("php-ext-zend")]
        phpExtZed
    }

    public class ComposerAuthor
    {
        public required string Name { get; init; }
        public string? Email { get; init; }
        public string? Homepage { get; init; }
        public string? Role { get; init; }
    }

    public class ComposerSupport
    {
        public string? Email { get; init; }
        public string? Issues { get; init; }
        public string? Forum { get; init; }
        public string? Wiki { get; init; }
        public string? Irc { get; init; }
        public string? Source { get; init; }
        public string? Docs { get; init; }
        public string? Rss { get; init; }
        public string? Chat { get; init; }
        public string? Security { get; init; }
    }

    public class ComposerDependency : IDisplayableDependency
    {
        /// <summary>
        /// Holds the full "vendor/package" text; Name and Group are derived from it on each access.
        /// </summary>
        public string FullName;

        public ComposerDependency(string name, string version)
        {
            this.FullName = name;
            this.Version = version;
        }
        /// <summary>
        /// For "acme/tools/x", Name is the last segment "x" and Group the first, "acme"; a name
        /// with no slash gives the whole string for both.
        /// </summary>
        public string Name => this.FullName.Split('/')[^1];
        public string Group => this.FullName.Split('/')[0];
        public string Version { get; }

        public string DisplayName => this.FullName;
        public string DisplayVersion => this.Version;
    }
}
