/*
 * Reads Conda package metadata from one of three sources: a package archive stream, a stored JSON
 * manifest row, or an SQLite channel row read by fixed column position. For an archive,
 * ReadFromPackage first tries to open the stream as a ZIP (.conda) and decompresses its first
 * "info-" entry with Zstandard. If the stream is not a ZIP, it rewinds and reads the whole stream
 * as a bzip2-compressed tar. ReadArchive then fills the index, about and run_exports JSON, the
 * icon bytes and the script and prefix flags, and ReadFromPackage writes these into one JSON
 * document that is returned alongside the manifest. ReadMetadataFromDataRow rebuilds a manifest
 * from a JSON object with the same index, about and run_exports properties, and the static helpers
 * read optional JSON properties without throwing on missing or mistyped values.
 */
using System.Collections.Immutable;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Licenses;
using SharpCompress.Compressors.BZip2;
using ZstdSharp;

namespace Privobex.ProGet.Feeds.Conda;

/// <summary>
/// Contains indexed metadata about a Conda package.
/// </summary>
// https://github.com/conda/conda-package-handling should be used to handle creating conda packages
public sealed partial class CondaPackageManifest : IPackageManifest<CondaPackageManifest>
{
    /// <summary>
    /// Matches a stored icon value of the form "md5:" followed by 32 hex digits, a colon and a
    /// decimal byte size, for example "md5:&lt;32 hex digits&gt;:2048", where group 1 holds the hex
    /// digits and group 2 holds 2048. With ExplicitCapture, only the numbered named groups capture.
    /// </summary>
    [GeneratedRegex("^md5:(?<1>[0-9a-fA-F]{32}):(?<2>[0-9]+)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex IconHashRegex();

    /// <summary>
    /// Matches link scripts directly under bin/ such as "bin/.mypkg-post-link.sh" or
    /// "bin/.a-b-pre-unlink.bat". Group 1 takes the script kind ("post-link" and "pre-unlink"
    /// here), and the package part cannot contain a slash.
    /// </summary>
    [GeneratedRegex("^bin/\\.[^/]+-(?<1>pre-link|post-link|pre-unlink)\\.(sh|bat)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex LinkScriptRegex();

    /// <summary>
    /// Shared by the archive and data-row paths, with about and runExports possibly default
    /// (Undefined) elements. The GetXxxProperty helpers treat those as absent. Format, icon data
    /// and the script and prefix flags are not set here, so callers supply them through object
    /// initializers, which run after this body.
    /// </summary>
    private CondaPackageManifest(JsonElement index, JsonElement about, JsonElement runExports)
    {
        this.Arch = GetStringProperty(index, "arch");
        this.License = GetStringProperty(index, "license");
        this.LicenseFamily = GetStringProperty(index, "license_family");
        this.Name = GetStringProperty(index, "name") 
            ?? throw new InvalidPackageException(@"Missing ""name"" property in index.json.");
        this.Platform = GetStringProperty(index, "platform");
        // The version string is parsed with PyPI version rules. A missing version throws before
        // the parse is attempted.
        this.Version = PackageVersion<PypiVersion>.Parse(
            GetStringProperty(index, "version")
            ?? throw new InvalidPackageException(@"Missing ""version"" property in index.json."),
            null
        );
        this.Build = GetStringProperty(index, "build")
            ?? throw new InvalidPackageException(@"Missing ""build"" property in index.json.");
        // Unlike the other fields, build_number is read without a helper. A missing property or a
        // value that is not an Int32 number throws from System.Text.Json instead of yielding a
        // default.
        this.BuildNumber = index.GetProperty("build_number").GetInt32();
        this.Subdir = GetStringProperty(index, "subdir")
            ?? throw new InvalidPackageException(@"Missing ""subdir"" property in index.json.");

        // A missing or non-numeric timestamp becomes 0.
        this.Timestamp = GetInt64Property(index, "timestamp") ?? 0;
        this.AppEntry = GetStringProperty(index, "app_entry");
        this.AppType = GetStringProperty(index, "app_type");
        this.AppOwnEnvironment = GetBooleanProperty(index, "app_own_environment");
        this.Type = GetStringProperty(index, "type");
        // The helper returns an empty array for a missing property, so TrackFeatures is never null
        // on this path even though its type allows it.
        this.TrackFeatures = GetStringArrayProperty(index, "track_features");
        this.Dependencies = GetStringArrayProperty(index, "depends");
        this.Constraints = GetStringArrayProperty(index, "constrains");

        this.Summary = GetStringProperty(about, "summary");
        this.Description = GetStringProperty(about, "description");
        // dev_url may be a single string or an array, and either form becomes an array.
        this.DevUrl = GetStringArrayProperty(about, "dev_url");
        this.DocUrl = GetStringProperty(about, "doc_url");
        this.Home = GetStringProperty(about, "home");
        this.DocSourceUrl = GetStringProperty(about, "doc_source_url");
        this.SourceUrl = GetStringProperty(about, "source_url");
        this.SourceGitUrl = GetStringProperty(about, "source_git_url");

        // When run_exports.json was absent or is not an object, RunExports stays null.
        if (runExports.ValueKind == JsonValueKind.Object)
            this.RunExports = ParseRunExports(runExports);
    }
    /// <summary>
    /// Builds a manifest from a channel query row whose column order is fixed, so every ordinal
    /// below must match the SELECT that produced the reader. Columns 0 to 5 (name, subdir, version,
    /// build, format, build number) are read without null checks and must not be NULL.
    /// </summary>
    internal CondaPackageManifest(SQLiteDataReader channelReader)
    {
        this.Name = channelReader.GetString(0);
        this.Subdir = channelReader.GetString(1);
        this.Format = (CondaArchiveFormat)channelReader.GetInt32(4);

        // Column 19 packs the boolean script and prefix indicators as ChannelFlags bits, which are
        // decoded at the end of the constructor.
        var flags = (ChannelFlags)channelReader.GetInt32(19);
        this.Description = !channelReader.IsDBNull(20) ? channelReader.GetString(20) : null;
        // Dev URLs are stored comma-joined, so "a,b" becomes two entries, and NULL becomes an
        // empty array.
        this.DevUrl = !channelReader.IsDBNull(21) ? [.. channelReader.GetString(21).Split(',')] : [];
        this.DocSourceUrl = !channelReader.IsDBNull(22) ? channelReader.GetString(22) : null;
        this.DocUrl = !channelReader.IsDBNull(23) ? channelReader.GetString(23) : null;
        this.Home = !channelReader.IsDBNull(24) ? channelReader.GetString(24) : null;
        this.RemoteIconUrl = !channelReader.IsDBNull(26) ? channelReader.GetString(26) : null;

        // The icon hash and size share one text column. A value that does not match IconHashRegex
        // leaves IconHash and IconSize null without an error.
        var iconMd5 = !channelReader.IsDBNull(25) ? channelReader.GetString(25) : null;
        if (iconMd5 != null)
        {
            var md5Match = IconHashRegex().Match(iconMd5);
            if (md5Match.Success)
            {
                // The 32 hex digits decode to the 16 bytes of an MD5 hash, and the trailing number
                // becomes the icon size in bytes.
                this.IconHash = Convert.FromHexString(md5Match.Groups[1].ValueSpan);
                this.IconSize = int.Parse(md5Match.Groups[2].ValueSpan);
            }
        }

        this.License = !channelReader.IsDBNull(6) ? channelReader.GetString(6) : null;

        if (!channelReader.IsDBNull(27))
        {
            // The run_exports column holds JSON whose root must be an object, because
            // ParseRunExports enumerates it as one.
            using var stream = channelReader.GetStream(27);
            using var runExports = JsonDocument.Parse(stream);
            this.RunExports = ParseRunExports(runExports.RootElement);
        }

        this.SourceGitUrl = !channelReader.IsDBNull(28) ? channelReader.GetString(28) : null;
        this.SourceUrl = !channelReader.IsDBNull(29) ? channelReader.GetString(29) : null;
        this.Summary = !channelReader.IsDBNull(16) ? channelReader.GetString(16) : null;
        this.Timestamp = !channelReader.IsDBNull(11) ? channelReader.GetInt64(11) : 0;
        this.Version = PackageVersion<PypiVersion>.Parse(channelReader.GetString(2), null);

        this.Build = channelReader.GetString(3);
        this.BuildNumber = channelReader.GetInt32(5);

        // Dependencies and constraints are stored as JSON arrays. A NULL column or a non-array
        // value yields an empty array.
        this.Dependencies = ReadJsonArray(channelReader, 12);
        this.Constraints = ReadJsonArray(channelReader, 18);

        this.ActivateD = flags.HasFlag(ChannelFlags.ActivateD);
        this.DeactivateD = flags.HasFlag(ChannelFlags.DeactivateD);
        this.BinaryPrefix = flags.HasFlag(ChannelFlags.BinaryPrefix);
        this.TextPrefix = flags.HasFlag(ChannelFlags.TextPrefix);
        this.PreLink = flags.HasFlag(ChannelFlags.PreLink);
        this.PostLink = flags.HasFlag(ChannelFlags.PostLink);
        this.PreUnlink = flags.HasFlag(ChannelFlags.PreUnlink);
    }

    public string Arch { get; }
    public ImmutableArray<string> Dependencies { get; }
    public ImmutableArray<string> Constraints { get; }
    public string License { get; }
    public string LicenseFamily { get; }
    public string Name { get; }
    public string Platform { get; }
    public string Subdir { get; }
    public string AppEntry { get; }
    public string AppType { get; }
    public string Type { get; }
    public PackageVersion<PypiVersion> Version { get; }
    public string Build { get; }
    public int BuildNumber { get; }
    public string Summary { get; }
    public string Description { get; }
    public ImmutableArray<string> DevUrl { get; }
    public string DocUrl { get; }
    public string Home { get; }
    public string RemoteIconUrl { get; }
    public ImmutableArray<string>? TrackFeatures { get; }
    public bool? AppOwnEnvironment { get; }

    /// <summary>
    /// Only TarBz2 maps to ".tar.bz2", and every other format value falls back to ".conda".
    /// </summary>
    public string Extension => this.Format switch
    {
        CondaArchiveFormat.TarBz2 => ".tar.bz2",
        _ => ".conda"
    };

    public int? CondaPackageId { get; private set; }
    public bool ActivateD { get; private set; }
    public bool DeactivateD { get; private set; }
    public string DocSourceUrl { get; }
    public bool PostLink { get; private set; }
    public bool PreLink { get; private set; }
    public bool PreUnlink { get; private set; }
    public string RecipeOrigin { get; }
    public Dictionary<string, Dictionary<string, string[]>> RunExports { get; }
    public string SourceGitUrl { get; }
    public string SourceUrl { get; }
    public bool BinaryPrefix { get; private set; }
    public bool TextPrefix { get; private set; }
    public long Timestamp { get; }
    public CondaArchiveFormat Format { get; private set; }
    public int? IconSize { get; private set; }
    public byte[] Icon { get; private set; }
    public byte[] IconHash { get; private set; }

    /// <summary>
    /// Builds the package identifier with qualifiers, for example build "py_0", subdir "noarch" and
    /// a Conda format give "build=py_0&amp;subdir=noarch&amp;type=conda". Escaping keeps an '&amp;'
    /// or '=' inside the build or subdir from splitting the qualifier string. Any format other than
    /// the two known values throws FormatException.
    /// </summary>
    public PackageVersionId PUrl
    {
        get
        {
            var type = Format switch
            {
                CondaArchiveFormat.TarBz2 => "tar.bz2",
                CondaArchiveFormat.Conda => "conda",
                _ => throw new FormatException("Invalid package type.")
            };

            return new PackageVersionId(
                new PackageNameId(FeedType.Conda, this.Name),
                this.Version.ToNormalizedUniqueString(),
                $"build={Uri.EscapeDataString(Build)}&subdir={Uri.EscapeDataString(Subdir)}&type={type}"
            );
        }
    }

    public PackageLicenseDeclaration LicenseDeclaration => !string.IsNullOrEmpty(this.License) ? new PackageLicenseDeclaration.Spdx([this.License]) : new PackageLicenseDeclaration.None();

    /// <summary>
    /// A stream with no index.json object surfaces as InvalidPackageException. The second tuple
    /// item is the JSON document that ReadFromPackage serializes from the archive.
    /// </summary>
    public static (CondaPackageManifest, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        var manifest = ReadFromPackage(packageStream, out var serialized) ?? throw new InvalidPackageException();

        return (manifest, serialized);
    }
    /// <summary>
    /// The row must be of the extended Conda row type, or the cast throws InvalidCastException.
    /// "index" is required, while "about" and "run_exports" may be missing. Each element is cloned
    /// because the JsonDocument is disposed when the method returns. Only the qualifier value
    /// "tar.bz2" selects TarBz2, and any other value means Conda. The "extra" flags are not read
    /// here, so ActivateD and the other flags keep false.
    /// </summary>
    public static CondaPackageManifest ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        var qualifier = new PUrlQualifier(row.Qualifier_Text);
        var condaData = (CondaFeedPackageVersions_Extended)row;
        using var json = JsonDocument.Parse(row.Manifest_Bytes);
        return new CondaPackageManifest(
            json.RootElement.GetProperty("index").Clone(),
            json.RootElement.TryGetProperty("about", out var about) ? about.Clone() : default,
            json.RootElement.TryGetProperty("run_exports", out var runExports) ? runExports.Clone() : default
        )
        {
            Format = qualifier["type"] == "tar.bz2" ? CondaArchiveFormat.TarBz2 : CondaArchiveFormat.Conda,
            IconHash = condaData.IconHash_Bytes,
            IconSize = condaData.Icon_Size
        };
    }

    /// <summary>
    /// Returns null when no index.json object was found. Otherwise it returns the manifest and sets
    /// serialized to the combined metadata JSON.
    /// </summary>
    private static CondaPackageManifest ReadFromPackage(Stream stream, out byte[] serialized)
    {
        JsonElement index = default;
        JsonElement about = default;
        byte[] icon = null;
        JsonElement runExports = default;
        bool 
            binaryPrefix = false, 
            textPrefix = false,
            activateD = false, 
            deactivateD = false, 
            preLink = false, 
            postLink = false, 
            preUnlink = false;
        
        var format = CondaArchiveFormat.TarBz2;

        serialized = null;

        // A .conda file is a ZIP whose info entry is a Zstandard-compressed tar, while a .tar.bz2
        // file is a bzip2-compressed tar. Trying the ZIP first decides which layout applies.
        using (var outerZip = TryOpenZip(stream))
        {
            if (outerZip != null)
            {
                // Only the first entry whose name starts with "info-" is read, and other entries
                // in the ZIP are ignored. A ZIP without such an entry throws InvalidDataException.
                var infoEntry = outerZip.Entries.FirstOrDefault(
                    e => e.Name.StartsWith("info-")
                )
                ?? throw new InvalidDataException("Invalid .conda file.");

                using (var unencrypted = infoEntry.Open())
                using (var zstd = new DecompressionStream(unencrypted))
                {
                    ReadArchive(zstd, out icon, ref index, ref about, ref runExports, ref binaryPrefix, ref textPrefix, ref activateD, ref deactivateD, ref preLink, ref postLink, ref preUnlink);
                    
                    format = CondaArchiveFormat.Conda;
                }
            }
            else
            {
                // The ZIP attempt may have moved the position, so the stream must be seekable for
                // this rewind.
                stream.Position = 0;

                // With leaveOpen, disposing the bzip2 stream does not close the caller's stream.
                using (var bzi = BZip2Stream.Create(stream, SharpCompress.Compressors.CompressionMode.Decompress, false, leaveOpen: true))
                {
                    ReadArchive(bzi, out icon, ref index, ref about, ref runExports, ref binaryPrefix, ref textPrefix, ref activateD, ref deactivateD, ref preLink, ref postLink, ref preUnlink);
                    
                    format = CondaArchiveFormat.TarBz2;
                }
            }
        }

        // Without an index.json object there is nothing to build a manifest from, and serialized
        // stays null.
        if (index.ValueKind != JsonValueKind.Object)
            return null;
        byte[] iconHash = null;
        if (icon != null)
        {
            // The MD5 hash is 16 bytes, the same length that the 32 hex digits in IconHashRegex
            // decode to.
            iconHash = MD5.HashData(icon);
        }

        // The output shape is {"index":{...},"about":{...},"run_exports":{...},"extra":{flags}}.
        // "about" is omitted when absent, and "run_exports" is always written, as {} when it is
        // missing.
        using var serializedStream = new MemoryStream();

        // The writer is disposed, and thus flushed, before ToArray runs. Without that, buffered
        // JSON could be missing from serialized.
        using (var writer = new Utf8JsonWriter(serializedStream))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("index");
            index.WriteTo(writer);

            if (about.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("about");
                about.WriteTo(writer);
            }

            writer.WritePropertyName("run_exports");

            if (runExports.ValueKind == JsonValueKind.Object)
            {
                runExports.WriteTo(writer);
            }
            else
            {
                writer.WriteStartObject();
                writer.WriteEndObject();
            }

            writer.WritePropertyName("extra");
            writer.WriteStartObject();

            writer.WriteBoolean("binary_prefix", binaryPrefix);
            writer.WriteBoolean("activate.d", activateD);
            writer.WriteBoolean("deactivate.d", deactivateD);
            writer.WriteBoolean("post-link", postLink);
            writer.WriteBoolean("pre-link", preLink);
            writer.WriteBoolean("pre-unlink", preUnlink);
            writer.WriteBoolean("text_prefix", textPrefix);

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        serialized = serializedStream.ToArray();

        // The initializer runs after the constructor, so it overrides the default flags and format
        // with the values read from the archive.
        return new CondaPackageManifest(index, about, runExports)
        {
            ActivateD = activateD,
            DeactivateD = deactivateD,
            PostLink = postLink,
            PreLink = preLink,
            PreUnlink = preUnlink,
            BinaryPrefix = binaryPrefix,
            TextPrefix = textPrefix,
            Icon = icon,
            IconHash = iconHash,
            Format = format,
        };
    }

    /// <summary>
    /// Only InvalidDataException, which means the data is not a ZIP, turns into null, and other
    /// exceptions propagate. With leaveOpen, disposing the archive leaves the stream usable for the
    /// bzip2 fallback.
    /// </summary>
    private static ZipArchive TryOpenZip(Stream stream)
    {
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// String elements yield their raw value, and other elements yield their JSON text. A NULL
    /// column or a non-array root returns an empty array.
    /// </summary>
    private static ImmutableArray<string> ReadJsonArray(SQLiteDataReader reader, int ordinal)
    {
        if (!reader.IsDBNull(ordinal))
        {
            using var stream = reader.GetStream(ordinal);
            using var json = JsonDocument.Parse(stream);
            if (json.RootElement.ValueKind == JsonValueKind.Array)
                return [.. json.RootElement.EnumerateArray().Select(e => e.ToString())];
        }

        return [];
    }

    /// <summary>
    /// Reads a two-level object, for example {"a":{"b":["x","y"]}} becomes packages["a"]["b"] =
    /// ["x","y"]. Top-level values that are not objects and inner values that are not arrays are
    /// skipped. The argument must itself be an object, or EnumerateObject throws.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, string[]>> ParseRunExports(JsonElement runExports)
    {
        var packages = new Dictionary<string, Dictionary<string, string[]>>();
        // A duplicate key at either level keeps its last value, because the indexer overwrites
        // earlier ones.
        foreach (var runner in runExports.EnumerateObject())
        {
            if (runner.Value.ValueKind != JsonValueKind.Object)
                continue;

            var packageExports = new Dictionary<string, string[]>();

            foreach (var export in runner.Value.EnumerateObject())
            {
                if (export.Value.ValueKind != JsonValueKind.Array)
                    continue;

                packageExports[export.Name] = [.. export.Value.EnumerateArray().Select(i => i.ToString())];
            }

            packages[runner.Name] = packageExports;
        }
        return packages;
    }

    /// <summary>
    /// Checks the element's property, specified by <paramref name="name"/>, and returns its value
    /// after interpreting it as a boolean or <see langword="null"/> if the property is missing, null,
    /// or invalid.
    /// </summary>
    /// <param name="e">Element to read from.</param>
    /// <param name="name">Property name.</param>
    internal static bool? GetBooleanProperty(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var prop))
        {
            switch (prop.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return prop.GetBoolean();
                // bool.TryParse ignores case, so "true" and "False" are accepted, while numbers
                // such as 1 give null.
                case JsonValueKind.String:
                    if (bool.TryParse(prop.GetString(), out var asBool))
                        return asBool;
                    break;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the element's property, specified by <paramref name="name"/>, and returns its value
    /// after converting it to a string or null.
    /// </summary>
    /// <param name="e">Element to read from.</param>
    /// <param name="name">Property name.</param>
    internal static string GetStringProperty(JsonElement e, string name)
    {
        // Values that are not strings come back as text, for example the number 3 returns "3" and
        // an array returns its raw JSON.
        return 
            e.ValueKind == JsonValueKind.Object &&
            e.TryGetProperty(name, out var prop) &&
            prop.ValueKind != JsonValueKind.Null
            ? prop.ToString()
            : null;
    }

    /// <summary>
    /// Checks the element's property, specified by <paramref name="name"/>, and returns its value
    /// after interpreting it as a number or null.
    /// </summary>
    /// <param name="e">Element to read from.</param>
    /// <param name="name">Property name.</param>
    internal static long? GetInt64Property(JsonElement e, string name)
    {
        if (
            e.ValueKind==JsonValueKind.Object && 
            e.TryGetProperty(name, out var prop) && 
            prop.ValueKind == JsonValueKind.Number)
        {
            // GetInt64 throws for a number with a fraction or one outside the Int64 range, for
            // example 1.5.
            return prop.GetInt64();
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Check if the element's property, specified by <paramref name="name"/>, is the type <see cref="JsonValueKind.Array"/>
    /// and returns it as an immutable array of strings, or if it's a string, returns it in an array, or otherwise returns
    /// an empty array.
    /// </summary>
    /// <param name="e">Element to read from.</param>
    /// <param name="name">Property name of the array or string value.</param>
    internal static ImmutableArray<string> GetStringArrayProperty(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var prop))
        {
            if (prop.ValueKind == JsonValueKind.Array)
            {
                var builder = ImmutableArray.CreateBuilder<string>();
                foreach (var item in prop.EnumerateArray())
                {
                    // A JSON null item becomes a null entry, and any other item that is not a
                    // string makes GetString throw.
                    builder.Add(item.GetString());
                }
                return builder.ToImmutable();
            }
            else if (prop.ValueKind == JsonValueKind.String)
            {
                return [prop.GetString()];
            }
        }
        
        return [];
    }

    /// <summary>
    /// Maps Conda metadata key names to values for lookups by name. Lists are joined with ", ", so
    /// ["python &gt;=3.8","numpy"] becomes "python &gt;=3.8, numpy", but dev_url returns the array
    /// itself. The method returns false for unknown names and for null values such as a missing
    /// license or a null AppOwnEnvironment. Boolean and numeric properties are boxed, so they
    /// always return true.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        object val = name switch
        {
            "arch" => Arch,
            "depends" => string.Join(", ", Dependencies),
            "constrains" => string.Join(", ", Constraints),
            "license" => License,
            "license_family" => LicenseFamily,
            "name" => Name,
            "platform" => Platform,
            "subdir" => Subdir,
            "app_entry" => AppEntry,
            "app_own_environment" => AppOwnEnvironment,
            "app_type" => AppType,
            "track_features" => string.Join(", ", TrackFeatures ?? []),
            "type" => Type,
            "version" => Version.ToString(),
            "build" => Build,
            "build_number" => BuildNumber,
            "summary" => Summary,
            "description" => Description,
            "dev_url" => DevUrl,
            "doc_url" => DocUrl,
            "home" => Home,
            "activate.d" => ActivateD,
            "deactivate.d" => DeactivateD,
            "doc_source_url" => DocSourceUrl,
            "post-link" => PostLink,
            "pre-link" => PreLink,
            "pre-unlink" => PreUnlink,
            "source_git_url" => SourceGitUrl,
            "source_url" => SourceUrl,
            "binary_prefix" => BinaryPrefix,
            "text_prefix" => TextPrefix,
            "timestamp" => Timestamp,
            _ => null
        };

        value = val;
        return val != null;
    }

    #pragma warning disable CA1868 // https://github.com/dotnet/roslyn-analyzers/issues/7970
    /// <summary>
    /// <para>Given a <paramref name="stream"/> that contains the tar entries of a package, such as those of a
    /// <a href="https://docs.conda.io/projects/conda-build/en/stable/resources/package-spec.html#conda-file-type">.conda file</a>
    /// after the initial ZIP layer is opened (i.e. <c>info-*.tar.zst</c>), reads
    /// the JSON data and the package icon, and sets flags derived from the entry names.</para>
    /// 
    /// <para>Assumes the entry pointer begins at index <c>0</c> of the data stream as required
    /// by the <b>.conda</b> specification.</para>
    /// </summary>
    private static void ReadArchive(
        Stream stream,
        out byte[] icon,
        ref JsonElement index,
        ref JsonElement about,
        ref JsonElement runExports,
        ref bool binaryPrefix,
        ref bool textPrefix,
        ref bool activateD,
        ref bool deactivateD,
        ref bool preLink,
        ref bool postLink,
        ref bool preUnlink
    )
    {
        // The icon stays null unless an info/icon.png entry is found. The caller owns the stream,
        // and leaveOpen keeps TarReader from closing it.
        icon = null;

        using var reader = new TarReader(stream, leaveOpen: true);

        TarEntry entry;
        while ((entry = reader.GetNextEntry()) != null)
        {
            // Entries without data, such as directories, are skipped.
            if (entry.DataStream == null)
                continue;

            if (entry.Name == "info/index.json")
            {
                // Clone keeps the element valid after the JsonDocument is disposed. A later entry
                // with the same name replaces an earlier one.
                using var json = JsonDocument.Parse(entry.DataStream);
                index = json.RootElement.Clone();
            }
            else if (entry.Name == "info/about.json")
            {
                using var json = JsonDocument.Parse(entry.DataStream);
                about = json.RootElement.Clone();
            }
            else if (entry.Name == "info/run_exports.json")
            {
                using var json = JsonDocument.Parse(entry.DataStream);
                runExports = json.RootElement.Clone();
            }
            else if (entry.Name == "info/has_prefix")
            {
                using var reader2 = new StreamReader(entry.DataStream, Encoding.UTF8);
                // Each has_prefix line is "placeholder mode path", and the mode is the second
                // field, for example "/opt/prefix text bin/tool" sets textPrefix. Lines with fewer
                // than three fields are ignored. Reading stops once both flags are set.
                while ((!binaryPrefix || !textPrefix) && reader2.ReadLine() is { } line)
                {
                    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 3)
                    {
                        if (parts[1] == "binary")
                            binaryPrefix = true;
                        else if (parts[1] == "text")
                            textPrefix = true;
                    }
                }
            }
            else if (entry.Name == "info/files")
            {
                using var reader2 = new StreamReader(entry.DataStream, Encoding.UTF8);
                // Reading stops early once both activate.d and deactivate.d files have been seen.
                while ((!activateD || !deactivateD) && reader2.ReadLine() is { } line)
                {
                    if (line.StartsWith("etc/conda/activate.d/"))
                        activateD = true;
                    else if (line.StartsWith("etc/conda/deactivate.d/"))
                        deactivateD = true;
                }
            }
            else if (entry.Name == "info/icon.png")
            {
                // The buffer is sized from the entry's data length, and the copy fills it through
                // a fixed-size MemoryStream.
                icon = new byte[entry.DataStream.Length];
                entry.DataStream.CopyTo(new MemoryStream(icon, writable: true));
            }
            else
            {
                // Any other entry is checked for a link script name, and the captured kind sets
                // the matching flag.
                var match = LinkScriptRegex().Match(entry.Name);
                if (match != null && match.Success)
                {
                    switch (match.Groups[1].ValueSpan)
                    {
                        case "pre-link":
                            preLink = true;
                            break;
                        case "post-link":
                            postLink = true;
                            break;
                        case "pre-unlink":
                            preUnlink = true;
                            break;
                    }
                }
            }
        }
    }
}
