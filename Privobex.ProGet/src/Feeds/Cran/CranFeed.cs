/*
 * Serves a CRAN feed: it looks up feed rows, builds package identifiers, maps them to storage
 * paths and writes the PACKAGES-style index that CRAN clients read. Each package is keyed by name,
 * version and two optional qualifiers, repository path and file extension, so one version can
 * exist as several files. GetPUrl builds those qualifiers and GetStoragePath reverses them into a
 * relative file path. WritePackageIndexAsync writes local packages before upstream connector
 * entries, and any name and version already written is not written again. LocalPackage parses the
 * stored DESCRIPTION bytes of a database row so the index writer and package lookups can read its
 * fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Licenses;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Feeds.Cran;

public sealed partial class CranFeed : PackageFeed<FeedPackageVersions_Extended, CranVersion, CranPackageManifest, ICranPackage, CranConnector>
{
    public CranFeed(Data.Tables.Feeds f) : base(f)
    {
    }

    /// <summary>
    /// Both source archives and binary builds are accepted, so compressed tarballs and zip files
    /// are listed.
    /// </summary>
    public override IEnumerable<string> PackageFileExtensions { get; } = [".tar.gz", ".tar.bz2", ".tar.xz", ".tgz", ".zip"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.CranPackagesLibrary;
    /// <summary>
    /// True because the path and extension qualifiers let one name and version map to several
    /// package files.
    /// </summary>
    public override bool HasMultiplePackagesPerVersion => true;

    /// <summary>
    /// Returns null when no feed row exists for the id; the row is not checked for being a CRAN
    /// feed.
    /// </summary>
    public static CranFeed? GetCranFeed(int feedId)
    {
        var row = Feeds_GetFeed(feedId);
        if (row == null)
            return null;

        return new CranFeed(row);
    }
    /// <summary>
    /// Looks the feed up by name only, passing null for the id; returns null when no row is found.
    /// </summary>
    public static CranFeed? GetCranFeed(string feedName)
    {
        var row = Feeds_GetFeed(null, feedName);
        if (row == null)
            return null;

        return new CranFeed(row);
    }

    public static PackageVersionId GetPUrl(string name, string version, string? path = null, string? ext = null)
    {
        // The source repository path "src/contrib" is the default and gets no qualifier, so plain
        // source packages keep a bare identifier.
        var pathQualifier = string.IsNullOrEmpty(path) || path.Equals("src/contrib", StringComparison.OrdinalIgnoreCase)
           ? null
           : "path=" + Uri.EscapeDataString(path);

        var extQualifier = string.IsNullOrEmpty(ext) || ext.Equals("tar.gz", StringComparison.OrdinalIgnoreCase)
            ? null
            : "ext=" + Uri.EscapeDataString(ext);

        // Qualifiers are joined as ext first, then path; for example path
        // "bin/windows/contrib/4.3" with ext "zip" gives
        // "ext=zip&path=bin%2Fwindows%2Fcontrib%2F4.3", because EscapeDataString also escapes the
        // slashes.
        var qualifiers = (extQualifier, pathQualifier) switch
        {
            (null, null) => null,
            (var e, null) => e,
            (null, var p) => p,
            (var e, var p) => e + "&" + p
        };

        return new PackageVersionId(new PackageNameId(FeedType.Cran, name), version, qualifiers);
    }

    /// <summary>
    /// Writes the package index for this feed.
    /// The returned text is a combination of the packages found within this feed as well as all of its upstreams.
    /// </summary>
    /// <param name="output">The stream to which the data should be written.</param>
    /// <param name="path">
    /// The path to get.
    /// </param>
    public async Task WritePackageIndexAsync(Stream output, string path = "src/contrib")
    {
        // Records every name and version already written so that a local package hides an upstream
        // entry with the same name and version.
        var included = new HashSet<(string Name, PackageVersion Version)>();

        // leaveOpen keeps the output stream usable after the writer is disposed, because upstream
        // stanzas are written straight to it afterwards.
        var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, leaveOpen: true)
        {
            NewLine = "\n"
        };

        // Disposing the writer flushes its buffered text before any raw upstream bytes go to the
        // same stream; without that, local and upstream stanzas could come out of order.
        using (writer)
        {
            foreach (var row in FeedPackageVersions_GetLatestPackageVersions(this.FeedId))
            {
                var pkg = new LocalPackage(row);
                // Only rows whose repository path matches the requested one are listed, with a
                // missing path counting as "src/contrib".
                if (pkg.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && included.Add((pkg.Name, pkg.Version)))
                {
                    WriteField(writer, "Package: ", pkg.Name);
                    WriteField(writer, "Version: ", pkg.Version.ToString());
                    WriteField(writer, "Priority: ", pkg.Data.GetValueOrDefault("Priority"));
                    WriteField(writer, "Depends: ", pkg.Data.GetValueOrDefault("Depends"));
                    WriteField(writer, "Imports: ", pkg.Data.GetValueOrDefault("Imports"));
                    WriteField(writer, "LinkingTo: ", pkg.Data.GetValueOrDefault("LinkingTo"));
                    WriteField(writer, "Suggests: ", pkg.Data.GetValueOrDefault("Suggests"));
                    WriteField(writer, "Enhances: ", pkg.Data.GetValueOrDefault("Enhances"));
                    WriteField(writer, "OS_type: ", pkg.Data.GetValueOrDefault("OS_type"));
                    // Both spellings of the license field are accepted, and "License" wins when
                    // both are present.
                    WriteField(writer, "License: ", pkg.Data.GetValueOrDefault("License") ?? pkg.Data.GetValueOrDefault("Licence"));
                    WriteField(writer, "Archs: ", pkg.Data.GetValueOrDefault("Archs"));
                    WriteField(writer, "MD5sum: ", pkg.MD5?.FormatHex());
                    WriteField(writer, "NeedsCompilation: ", pkg.Data.GetValueOrDefault("NeedsCompilation"));
                    WriteField(writer, "File: ", pkg.Data.GetValueOrDefault("File"));
                    WriteField(writer, "Path: ", pkg.Data.GetValueOrDefault("Path"));
                    // A blank line ends each stanza, as the control-file format requires.
                    writer.WriteLine();
                }
            }
        }


        foreach (var connector in this.Connectors)
        {
            await foreach (var stanza in connector.GetPackageIndexAsync(path).ConfigureAwait(false))
            {
                // The stanza version is converted to the same type used for local entries, so
                // local and upstream tuples compare equal when name and version match.
                if (included.Add((stanza.Name, (PackageVersion)stanza.Version)))
                {
                    // Upstream bytes are copied unchanged, followed by one newline to separate
                    // stanzas.
                    output.Write(stanza.Control.Span);
                    output.WriteByte((byte)'\n');
                }
            }
        }
    }
    public Task<ICranPackage?> GetPackageAsync(string name, string version, string? path, string? extension) => base.GetPackageAsync(GetPUrl(name, version, path, extension), includeConnectors: true, CancellationToken.None);

    protected override ICranPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row);
    /// <summary>
    /// Fills in the same defaults that GetPUrl leaves out, so an identifier with no qualifiers maps
    /// to a path like "src/contrib/abc_1.0.tar.gz".
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl)
    {
        string path = AH.CoalesceString(purl.Qualifier["path"], "src/contrib");
        string ext = AH.CoalesceString(purl.Qualifier["ext"], "tar.gz");

        return $"{path}/{purl.Name.Name}_{purl.Version}.{ext}";
    }

    [GeneratedRegex("\\n[ \\t\\r]*")]
    private static partial Regex DchNewLineReplacerRegex();
    /// <summary>
    /// Skips null or empty values so that absent fields are left out. Each line break, together
    /// with any spaces, tabs or carriage returns after it, becomes a newline plus eight spaces,
    /// giving the indented continuation lines that multi-line control fields need; for example "a\n
    /// b" is written as "a\n        b".
    /// </summary>
    internal static void WriteField(StreamWriter writer, string name, string? value) // internal for unit test access
    {
        if (!string.IsNullOrEmpty(value))
        {
            writer.Write(name);
            writer.WriteLine(DchNewLineReplacerRegex().Replace(value, "\n        "));
        }
    }

    private sealed class LocalPackage(FeedPackageVersions_Extended row) : LocalPackageMetadata(row), ICranPackage
    {
        public string FileName => $"{Name}_{Version}.{Extension}";
        public string DownloadUrl => $"{Path}/{Name}_{Version}.{Extension}";
        /// <summary>
        /// A missing path or extension falls back to the same defaults that GetPUrl omits.
        /// </summary>
        public string Path => Manifest.Path ?? "src/contrib";
        public string Extension => Manifest.Extension ?? "tar.gz";
        /// <summary>
        /// The stored DESCRIPTION bytes are parsed once when the package object is built; this
        /// supplies the index fields, the title used as Summary and the description.
        /// </summary>
        public Dictionary<string, string> Data { get; } = DebianControlHelper.Read(row.Manifest_Bytes);
        public override string? Summary => this.Data.GetValueOrDefault("Title");

        public FormattedText? Description
        {
            get
            {
                if (!this.Data.TryGetValue("Description", out string? value))
                    return null;

                return new FormattedText(value, TextFormat.Text);
            }
        }
    }
}
