/*
 * Parses Python package core metadata (a wheel's METADATA or a source distribution's PKG-INFO)
 * into a case-insensitive map of header names to value lists, and exposes typed accessors over
 * that map. ReadAndParseMetadataFromPackage chooses an extractor by file extension and copies the
 * metadata entry's bytes out of the archive. It then passes those bytes to the byte-array
 * constructor, which chains through the Stream and TextReader constructors. The TextReader
 * constructor reads the headers, validates them, optionally reads the body, and parses the name
 * and version. FileName must be set before PUrl is read.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Pypi;

/// <summary>
/// Exposes package metadata and extracts it from packages.
/// </summary>
public sealed partial class PypiPackageMetadata : IPackageManifest<PypiPackageMetadata>
{
    /// <summary>
    /// Each field in RequiredFields must appear at least once, and each field in SingleFields may
    /// appear at most once; fields in neither list, such as Classifier or Requires-Dist, may repeat
    /// freely.
    /// </summary>
    private static readonly string[] RequiredFields = ["Metadata-Version", "Name", "Version"];
    private static readonly string[] SingleFields = ["Metadata-Version", "Name", "Version", "Summary", "Description", "Description-Content-Type", "Keywords", "Home-page", "Download-URL", "Author", "Author-email", "Maintainer", "Maintainer-email", "License", "Requires-Python"];

    /// <summary>
    /// Initializes a new instance of the <see cref="PypiPackageMetadata"/> class.
    /// </summary>
    /// <param name="data">METADATA or PKG-INFO data.</param>
    public PypiPackageMetadata(byte[] data)
        : this(new MemoryStream(data, writable: false))
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="PypiPackageMetadata"/> class.
    /// </summary>
    /// <param name="stream">METADATA or PKG-INFO data stream.</param>
    public PypiPackageMetadata(Stream stream)
        : this(new StreamReader(stream, PrivobexLib.UTF8Encoding))
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="PypiPackageMetadata"/> class.
    /// </summary>
    /// <param name="reader">METADATA or PKG-INFO data reader.</param>
    public PypiPackageMetadata(TextReader reader)
    {
        // Grouping ignores case, so "name" and "Name" merge into one entry and together count as a
        // duplicate below; values keep the order in which they appeared.
        this.Headers = ReadRFC822Headers(reader)
            .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(h => h.Key, h => h.Select(v => v.Value).ToArray(), StringComparer.OrdinalIgnoreCase);

        foreach (var required in RequiredFields)
        {
            if (this[required].Length == 0)
                throw new InvalidPackageException("Missing required metadata field: " + required);
        }

        foreach (var field in SingleFields)
        {
            if (this[field].Length > 1)
                throw new InvalidPackageException("Duplicate field: " + field);
        }

        // Index 0 is present because the required-field loop has already passed.
        switch (this["Metadata-Version"][0])
        {
            // older specs don't include a distinct body section
            case "1.0":
            case "1.1":
            case "1.2":
            case "2.0":
                break;
            default:
                // This works because header reading stops at the first empty line, which leaves
                // the reader at the start of the body. For versions 1.0 through 2.0, Body is never
                // assigned and stays null.
                this.Body = reader.ReadToEnd();
                break;
        }

        if (!PypiFeed.IsValidName(this["Name"][0]))
            throw new InvalidPackageException("Invalid package name.");

        this.Name = this["Name"][0];
        this.Version = PackageVersion<PypiVersion>.Parse(this["Version"][0]);
    }

    private Dictionary<string, string[]> Headers { get; }
    /// <summary>
    /// Absent fields yield an empty array rather than null, so callers can test Length or call
    /// FirstOrDefault directly.
    /// </summary>
    public string[] this[string name] => this.Headers.GetValueOrDefault(name) ?? [];

    public string Body { get; }
    public string Name { get; }
    public PackageVersion<PypiVersion> Version { get; }

    public IReadOnlyList<string> NonStandardPlatforms => this["Platform"];
    public IReadOnlyList<string> SupportedPlatforms => this["Supported-Platform"];
    public string? Summary => this["Summary"].FirstOrDefault();
    /// <summary>
    /// An explicit Description header wins over the body; when there is neither, the result is
    /// null.
    /// </summary>
    public string? Description => this["Description"].FirstOrDefault() ?? this.Body;
    public string? DescriptionContentType => this["Description-Content-Type"].FirstOrDefault();
    /// <summary>
    /// The value is split only on spaces and tabs, so commas stay attached: "web, http" gives
    /// "web," and "http".
    /// </summary>
    public IReadOnlyList<string> Keywords => this["Keywords"].FirstOrDefault()?.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries) ?? [];
    public string? Homepage => this["Home-page"].FirstOrDefault();
    public string? DownloadUrl => this["Download-URL"].FirstOrDefault();
    public string? Author => this["Author"].FirstOrDefault();
    public string? AuthorEmail => this["Author-email"].FirstOrDefault();
    public string? Maintainer => this["Maintainer"].FirstOrDefault();
    public string? MaintainerEmail => this["Maintainer-email"].FirstOrDefault();
    public string? NonStandardLicense => this["License"].FirstOrDefault();
    public IReadOnlyList<string> Classifiers => this["Classifier"];
    public IReadOnlyList<string> Dependencies => this["Requires-Dist"];
    public string? RequiresPython => this["Requires-Python"].FirstOrDefault();
    public IReadOnlyList<string> RequiresExternal => this["Requires-External"];
    /// <summary>
    /// Each value is split at its first comma, and the text before the comma becomes Notes:
    /// "Source, U" gives URL "U" and Notes "Source". A value with no comma is all URL, with empty
    /// Notes.
    /// </summary>
    public IReadOnlyList<(string URL, string Notes)> ProjectUrl => [.. this["Project-URL"].Select(u => u.Split(',', 2)).Select(u => u.Length > 1 ? (URL: u[1].Trim(), Notes: u[0].Trim()) : (URL: u[0].Trim(), Notes: string.Empty))];
    public IReadOnlyList<string> ProvidesExtra => this["Provides-Extra"];

    public string? FileName { get; set; }

    /// <summary>
    /// FileName must be non-null here; it is percent-escaped into the file qualifier.
    /// </summary>
    public PackageVersionId PUrl => new(new PackageNameId("pypi", PypiFeed.NormalizeName(this.Name)), this.Version.ToNormalizedUniqueString(), "file=" + Uri.EscapeDataString(this.FileName!));

    /// <summary>
    /// Gets the declared license metadata.
    /// </summary>
    public PackageLicenseDeclaration? LicenseDeclaration
    {
        get
        {
            // Precedence is License-Expression (all its values), then the first non-empty
            // License-File, then a mapping from the classifiers and the License field.
            var licenseFile = this["License-Expression"];
            if (licenseFile.Length > 0)
                return new PackageLicenseDeclaration.Spdx(licenseFile);

            var licenseFiles = this["License-File"].FirstOrDefault();
            if (!string.IsNullOrEmpty(licenseFiles))
                return new PackageLicenseDeclaration.File(licenseFiles);

            return LicenseClassifierMapper.GetPyPiLicenseDeclaration(this.Classifiers, this.NonStandardLicense);
        }
    }

    public static PypiPackageMetadata ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        using var ms = new MemoryStream(row.Manifest_Bytes, writable: false);
        return new PypiPackageMetadata(ms);
    }

    public static (PypiPackageMetadata, byte[]) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        if (string.IsNullOrEmpty(installMetadata.FileName))
            throw new ArgumentException("FileName is required when adding a Python package.");

        byte[] metadata;
        // Suffixes are compared without regard to case; anything other than the three listed
        // suffixes (for example ".tgz") is rejected.
        if (installMetadata.FileName.EndsWith(".whl", StringComparison.OrdinalIgnoreCase))
        {
            metadata = ExtractWheelMetadata(packageStream);
        }
        else if (installMetadata.FileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            metadata = ExtractTarGzSourceMetadata(packageStream);
        }
        else if (installMetadata.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            metadata = ExtractZipSourceMetadata(packageStream);
        }
        else
        {
            throw new InvalidPackageException("ProGet only supports wheels and source distribution packages.");
        }

        // The raw bytes are returned alongside the parsed object; they are the same form that the
        // byte-array constructor and ReadMetadataFromDataRow parse.
        var pkgMetadata = new PypiPackageMetadata(metadata)
        {
            FileName = installMetadata.FileName
        };

        return (pkgMetadata, metadata);
    }

    /// <summary>
    /// value is set to the array even when it is empty, but the method returns true only when the
    /// field has at least one value.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        var propertyValue = this[name];
        value = propertyValue;
        return propertyValue.Length > 0;
    }

    /// <summary>
    /// This matches any entry path ending in ".dist-info/METADATA" or ".dist-info\METADATA", at any
    /// depth.
    /// </summary>
    [GeneratedRegex(@"\.dist-info[/\\]METADATA$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    internal static partial Regex WheelMetadataRegex();
    /// <summary>
    /// A separator must come before PKG-INFO, so a PKG-INFO at the archive root, with no folder,
    /// does not match.
    /// </summary>
    [GeneratedRegex(@"[/\\]PKG-INFO$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex SourceMetadataRegex();

    private static byte[] ExtractWheelMetadata(Stream packageStream)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed.
        using var package = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);

        // some wheels include the '.dist-info' folder both at the top-level, and in "purelib";
        // to be safe we'll use the shortest length one since it is more likely correct
        var entry = package.Entries.Where(e => WheelMetadataRegex().IsMatch(e.FullName)).OrderBy(e => e.FullName.Length).FirstOrDefault()
            ?? throw new InvalidPackageException("Wheel does not contain a METADATA entry.");

        using var stream = entry.Open();
        return ReadEntryData(stream, entry.Length);
    }
    private static byte[] ExtractTarGzSourceMetadata(Stream packageStream)
    {
        using var sdistStream = new GZipStream(packageStream, CompressionMode.Decompress, leaveOpen: true);
        using var sdistTar = new TarInputStream(sdistStream, PrivobexLib.UTF8Encoding);

        TarEntry? entry;
        // Entries are read in archive order and the first match wins; unlike wheels, there is no
        // shortest-path preference, so a nested egg-info PKG-INFO that comes first would be
        // chosen.
        while ((entry = sdistTar.GetNextEntry()) is not null)
        {
            if (entry.IsDirectory)
                continue;

            if (SourceMetadataRegex().IsMatch(entry.Name))
                return ReadEntryData(sdistTar, entry.Size);
        }

        throw new InvalidPackageException("Source distribution does not contain a PKG-INFO entry.");
    }
    private static byte[] ExtractZipSourceMetadata(Stream packageStream)
    {
        using var package = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
        // The first matching entry in archive order is used.
        var entry = package.Entries.FirstOrDefault(e => SourceMetadataRegex().IsMatch(e.FullName))
            ?? throw new InvalidPackageException("Source distribution does not contain a PKG-INFO entry.");

        using var stream = entry.Open();
        return ReadEntryData(stream, entry.Length);
    }
    /// <summary>
    /// The whole stream is copied; fewer bytes than the declared length raises
    /// EndOfStreamException, while extra bytes are accepted.
    /// </summary>
    private static byte[] ReadEntryData(Stream stream, long length)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        if (buffer.Length < length)
            throw new EndOfStreamException();

        return buffer.ToArray();
    }
    /// <summary>
    /// Each header is yielded only after its continuation lines have been absorbed. Reading stops
    /// at the first empty line or at end of input, so the body is left unread in the reader.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> ReadRFC822Headers(TextReader reader)
    {
        string? nextKey = null;
        string? nextValue = null;
        string? line;
        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
        {
            if (nextValue is not null)
            {
                // A line starting with seven spaces and a pipe continues a multi-line value with a
                // line break; the first eight characters are dropped, so "       |  x" appends "\n
                // x".
                if (line.StartsWith("       |"))
                {
                    nextValue += "\n" + line[8..];
                    continue;
                }
                else if (line.StartsWith(' ') || line.StartsWith('\t'))
                {
                    // Any other indented line is folded into the value with a single space after
                    // its leading whitespace is trimmed.
                    nextValue += " " + line.TrimStart();
                    continue;
                }

                // A non-indented line ends the pending header, and then the line is parsed below
                // as a possible new header.
                yield return new KeyValuePair<string, string>(nextKey!, nextValue);
                nextValue = null;
            }

            var argPair = default(string[]);
            if (line.Contains(':'))
            {
                argPair = line.Split(':', 2);

                // A line with no colon, or whose key contains whitespace, is skipped. Because
                // nextValue is already null at that point, indented lines after it are not
                // attached to any earlier header.
                if (argPair[0].Contains(' ') || argPair[0].Contains('\t'))
                    argPair = null;
            }

            if (argPair is null)
                continue;

            nextKey = argPair[0];
            // Only leading whitespace is removed from the value; trailing whitespace is kept.
            nextValue = argPair[1].TrimStart();
        }

        // This emits the last header when the input ends without a blank line.
        if (nextValue is not null)
            yield return new KeyValuePair<string, string>(nextKey!, nextValue);
    }
}
