/*
 * Serves a PyPI-style feed backed by database rows and stored archive files. It can look up a feed
 * by ID or name, check and normalize package names, read single files or file lists inside stored
 * wheels and source archives, and list project names from local rows and connectors. Repackaging
 * copies each matching wheel into a new zip, renaming its versioned .dist-info entries, rewriting
 * Version lines and patching RECORD, then adds the results to a target feed. Legacy rows can be
 * imported, and the nested LocalPackage class presents a stored row as an IPypiPackage.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Web;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data;
using Privobex.Data;

namespace Privobex.ProGet.Feeds.Pypi;

/// <summary>
/// Represents a PyPI-formatted package feed.
/// </summary>
public sealed partial class PypiFeed : PackageFeed<FeedPackageVersions_Extended, PypiVersion, PypiPackageMetadata, IPypiPackage, PypiConnector>, ILegacyImportableFeed, IRepackageFeed
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PypiFeed"/> class.
    /// </summary>
    /// <param name="f">Database row.</param>
    public PypiFeed(Data.Tables.Feeds f) : base(f)
    {
    }

    /// <inheritdoc/>
    public override IEnumerable<string> PackageFileExtensions => [".whl", ".tar.gz", ".zip"];
    /// <inheritdoc/>
    public override string DefaultRootStoragePath => ProGetConfig.Storage.PypiPackagesLibrary;
    /// <inheritdoc/>
    public override string ApiEndpointUrl => this.ProGetBaseUrl + "simple";
    /// <inheritdoc/>
    public override bool HasMultiplePackagesPerVersion => true;

    /// <summary>
    /// Gets a feed instance from its ID
    /// </summary>
    /// <param name="feedId">ID of the feed to get.</param>
    /// <returns>A <see cref="PypiFeed"/> instance.</returns>
    public static PypiFeed? GetPypiFeed(int feedId)
    {
        // The name argument is null, so the lookup is by ID alone; when no row comes back the
        // method returns null.
        var feed = DB.Feeds_GetFeed(feedId, null);
        if (feed == null)
            return null;

        return new PypiFeed(feed);
    }
    /// <summary>
    /// Gets a feed instance from its name
    /// </summary>
    /// <param name="feedName">Name of the feed to get.</param>
    /// <returns>A <see cref="PypiFeed"/> instance.</returns>
    public static PypiFeed? GetPypiFeed(string feedName)
    {
        // The ID argument is null, so the lookup is by name alone; a missing row yields null.
        var feed = DB.Feeds_GetFeed(null, feedName);
        if (feed == null)
            return null;

        return new PypiFeed(feed);
    }

    /// <summary>
    /// Checks if the specified string is a valid PyPI package name.
    /// </summary>
    /// <param name="name">Package name to check.</param>
    /// <returns>True if valid, otherwise false.</returns>
    public static bool IsValidName([NotNullWhen(true)] string? name)
    {
        // Null and empty are rejected before the regex runs, which lets NotNullWhen(true) tell
        // callers the name is non-null after a true result.
        if (string.IsNullOrEmpty(name))
            return false;

        // The whole string must be ASCII letters, digits, hyphens, underscores or dots:
        // "my_pkg.v2" passes, "my pkg" fails.
        return ValidNameRegex().IsMatch(name);
    }
    /// <summary>
    /// Normalizes a PyPI package name.
    /// </summary>
    /// <param name="name">Package name to normalize.</param>
    /// <returns>Normalized package name.</returns>
    public static string NormalizeName(string name)
    {
        // Null or empty input throws instead of returning a value.
        ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
        // Each run of hyphens, underscores and dots becomes one hyphen before lowercasing, so
        // "My__Pkg.Name" becomes "my-pkg-name" and "Foo-_.Bar" becomes "foo-bar".
        return NameSymbolsRegex().Replace(name, "-").ToLowerInvariant();
    }

    /// <inheritdoc/>
    public override async Task<PackageFileInfo?> GetFileWithinPackageAsync(PackageVersionId purl, string filePath, CancellationToken cancellationToken = default)
    {
        // The reader is chosen from the "file" qualifier: names ending in .tar.gz use the tar-gzip
        // reader, and all others, such as .whl and .zip, use the zip reader. The qualifier must be
        // present.
        Func<Stream, string, PackageFileInfo?> handler = purl.Qualifier!["file"]!.EndsWith(".tar.gz") ? PackageFileInfo.OpenTgzEntry : PackageFileInfo.OpenZipEntry;
        var stream = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken).ConfigureAwait(false);
        try
        {
            if (stream == null)
                return null;

            // The stream is disposed here only when no entry is found. When a result is returned,
            // the stream stays open and the caller holds it through that result.
            var result = handler(stream, filePath);
            if (result == null)
                stream.Dispose();
            return result;
        }
        catch
        {
            // Any exception from opening or reading disposes the stream before it is rethrown.
            stream?.Dispose();
            throw;
        }
    }
    /// <inheritdoc/>
    public override async IAsyncEnumerable<SlimFileSystemInfo> ListFilesWithinPackageAsync(PackageVersionId purl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Uses the same extension rule as GetFileWithinPackageAsync to pick the tar-gzip or zip
        // lister.
        Func<Stream, IEnumerable<SlimFileSystemInfo>> handler = purl.Qualifier!["file"]!.EndsWith(".tar.gz") ? PackageFileInfo.ListTgzEntries : PackageFileInfo.ListZipEntries;
        // The using block spans every yield, so the stream stays open while the caller walks the
        // entries and closes when enumeration ends or is disposed.
        using (var stream = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken).ConfigureAwait(false))
        {
            if (stream == null)
                yield break;

            foreach (var entry in handler(stream))
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// Gets a stream of all package names in the feed.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that may be used to cancel the operation.</param>
    /// <returns>Enumerable stream of packages names.</returns>
    public async IAsyncEnumerable<string> GetSimpleProjectNamesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An ordinal, case-insensitive set drops repeats. Local names come first, so a local
        // "Requests" hides a connector's "requests". Names that differ only in separators, such as
        // "my_pkg" and "my-pkg", are both yielded.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Local rows repeat a name for each version and file, and the set passes only its first
        // appearance.
        foreach (var item in this.GetPackageVersions())
        {
            if (names.Add(item.Package_Name))
                yield return item.Package_Name;
        }

        // Connectors are read one after another, and each name is yielded as soon as it streams
        // in.
        foreach (var connector in this.Connectors)
        {
            await foreach (var name in connector.GetSimpleProjectNamesAsync(cancellationToken).ConfigureAwait(false))
            {
                if (names.Add(name))
                    yield return name;
            }
        }
    }

    /// <inheritdoc/>
    protected override IPypiPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row, this.ApiEndpointUrl);
    /// <inheritdoc/>
    protected override string GetStoragePath(PackageVersionId purl) => purl.Name.Name + '/' + purl.Version + '/' + purl.Qualifier!["file"];

    /// <summary>
    /// Builds a repackaged wheel in a temporary stream and returns it rewound to position 0. The
    /// caller then owns the stream; on failure it is disposed here.
    /// </summary>
    private async Task<Stream> RepackageFileAsync(FeedPackageVersions_Extended row, string newVersion, string? comments)
    {
        // A missing stored file throws InvalidOperationException naming the row's qualifier.
        using var originalFile = await this.FileSystem.OpenReadAsync(this.GetStoragePath(row)).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Package file " + row.Qualifier_Text + " was not found.");

        // The stored manifest supplies the package name and the exact original version spelling
        // used for every rename below.
        var metadata = new PypiPackageMetadata(row.Manifest_Bytes!);

        var repackedFile = new TemporaryStream();
        try
        {
            // Matches paths whose first segment is "<name>-<old version>.dist-info/" or uses a
            // backslash. Escape makes the dots literal, so for version "1.0" the entry
            // "pkg-1.0.dist-info/METADATA" matches and "pkg-1x0.dist-info/METADATA" does not.
            var oldVersionRegex = new Regex(@"^[^/\\]+-" + Regex.Escape(metadata.Version.OriginalString) + @"\.dist-info[/\\]");

            using (var inputArchive = new ZipArchive(originalFile, ZipArchiveMode.Read))
            using (var outputArchive = new ZipArchive(repackedFile, ZipArchiveMode.Update, true))
            {
                // Records the rewritten metadata entry's output name, hash and byte size so its
                // line in RECORD can be patched afterwards.
                string? metadataEntryHash = null, metadataEntryName = null;
                long metadataEntrySize = 0;

                foreach (var entry in inputArchive.Entries)
                {
                    var newName = entry.FullName;

                    // Every occurrence of the old version in the path is replaced, so with new
                    // version "1.0.1", "pkg-1.0.dist-info/METADATA" becomes
                    // "pkg-1.0.1.dist-info/METADATA". Entries outside that directory keep their
                    // names.
                    if (oldVersionRegex.IsMatch(entry.FullName))
                        newName = entry.FullName.Replace(metadata.Version.OriginalString, newVersion);

                    var outputEntry = outputArchive.CreateEntry(newName);
                    // Carries over the original timestamp.
                    outputEntry.LastWriteTime = entry.LastWriteTime;


                    // Matched against the original entry name, not the renamed one.
                    if (PypiPackageMetadata.WheelMetadataRegex().IsMatch(entry.FullName))
                    {
                        // rewrite version in the .dist-info metadata file
                        metadataEntryName = outputEntry.FullName;
                        // The rewritten text is buffered so its hash and length can be taken
                        // before it is copied into the entry.
                        using var s = new TemporaryStream();
                        using (var sr = new StreamReader(entry.Open(), PrivobexLib.UTF8Encoding))
                        using (var sw = new StreamWriter(s, PrivobexLib.UTF8Encoding, 16, true))
                        {
                            string? line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                // Every line starting with "Version", optional spaces and a colon
                                // is replaced, so "Version: 1.0" becomes "Version: 1.0.1". All
                                // other lines are copied as they are.
                                if (VersionFieldRegex().IsMatch(line))
                                    sw.WriteLine("Version: " + newVersion);
                                else
                                    sw.WriteLine(line);
                            }
                        }

                        s.Position = 0;
                        // ComputeRecordHash rewinds s, so the copy below starts from the first
                        // byte.
                        metadataEntryHash = ComputeRecordHash(s);

                        using var outputStreamVersionFix = outputEntry.Open();
                        s.CopyTo(outputStreamVersionFix);
                        // The size recorded in RECORD is the byte length of the rewritten content.
                        metadataEntrySize = s.Length;
                    }
                    else
                    {
                        // just copy the file unchanged
                        using var entryInput = entry.Open();
                        using var entryOutput = outputEntry.Open();
                        entryInput.CopyTo(entryOutput);
                    }
                }

                // Passes the original version string, the current local time and the caller's
                // comments, writing into the output archive before RECORD is located.
                RepackMan.WriteRepackageHistory(outputArchive, metadata.Name, metadata.Version.OriginalString, null, DateTimeOffset.Now, comments);

                // Searches the output archive, so the RECORD path already carries the new version.
                // If no entry ends in .dist-info/RECORD, this step is skipped.
                var record = outputArchive.Entries.FirstOrDefault(e => RecordMetadataRegex().IsMatch(e.FullName));
                if (record != null)
                {
                    using var s = new TemporaryStream();
                    using (var sr = new StreamReader(record.Open(), PrivobexLib.UTF8Encoding))
                    using (var sw = new StreamWriter(s, PrivobexLib.UTF8Encoding, 16, true))
                    {
                        // Rewritten RECORD lines end with a bare line feed.
                        sw.NewLine = "\n";
                        string? line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Each RECORD line is split on commas into path, hash and size fields.
                            var split = line.Split(',');

                            // Only lines whose path is inside the old-version .dist-info directory
                            // are renamed. Other lines are written back unchanged.
                            if (oldVersionRegex.IsMatch(split[0]))
                            {
                                split[0] = split[0].Replace(metadata.Version.OriginalString, newVersion);

                                // Only the metadata entry's content changed, so only its line gets
                                // the new "sha256=" hash and byte size. The line must hold at
                                // least three fields.
                                if (split[0] == metadataEntryName)
                                {
                                    split[1] = "sha256=" + metadataEntryHash;
                                    split[2] = metadataEntrySize.ToString();
                                }

                                sw.WriteLine(string.Join(',', split));
                            }
                            else
                            {
                                sw.WriteLine(line);
                            }
                        }
                    }

                    // Open on an Update-mode entry returns its existing content. Writing from the
                    // start and then calling SetLength removes leftover bytes when the new text is
                    // shorter.
                    s.Position = 0;
                    using var outputStream = record.Open();
                    s.CopyTo(outputStream);
                    outputStream.SetLength(s.Length);
                }
            }

            // By this point the using block has disposed the output archive, which writes the
            // finished zip into repackedFile. It is then rewound for the caller.
            repackedFile.Position = 0;

            return repackedFile;
        }
        catch
        {
            repackedFile.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Hashes with SHA-256 and converts base64 to the URL-safe, unpadded form: '/' becomes '_', '+'
    /// becomes '-', and '=' is dropped. A 32-byte digest gives 44 base64 characters, which become
    /// 43. The stream is rewound afterwards.
    /// </summary>
    private static string ComputeRecordHash(Stream stream)
    {
        using var algo = HashFactory.GetSHA256();
        var output = algo.ComputeHash(stream);

        stream.Position = 0;
        return Convert.ToBase64String(output).Replace('/', '_').Replace('+', '-').Replace("=", string.Empty);
    }

    /// <summary>
    /// Case-sensitive: "Version" at line start, optional whitespace, then a colon.
    /// </summary>
    [GeneratedRegex("^Version\\s*:\\s*")]
    private static partial Regex VersionFieldRegex();
    [GeneratedRegex(@"\.dist-info[/\\]RECORD$")]
    private static partial Regex RecordMetadataRegex();
    [GeneratedRegex(@"^[a-zA-Z0-9\-_.]+$")]
    private static partial Regex ValidNameRegex();
    [GeneratedRegex(@"[\-_.]+")]
    private static partial Regex NameSymbolsRegex();

    /// <summary>
    /// Repackages every stored wheel of the requested version before adding any of them, then adds
    /// each file to the target feed.
    /// </summary>
    async Task IRepackageFeed.RepackageAsync(PackageVersionId purl, string newVersion, IRepackageFeed? toFeed, string repackagedBy, string? comments, CancellationToken cancellationToken)
    {
        var output = new List<(Stream Stream, string FileName)>();
        try
        {
            // Parsed versions are compared instead of raw strings, so equal versions with
            // different spellings match.
            var version = PackageVersion<PypiVersion>.Parse(purl.Version);
            var entries = this.GetPackageVersions(purl.Name);
            foreach (var entry in entries)
            {
                if (PackageVersion<PypiVersion>.Parse(entry.Package_Version) != version)
                    continue;

                // Only wheels are repackaged; source archives and rows without a file name are
                // skipped.
                if (entry.FileName_Text == null || !entry.FileName_Text.EndsWith(".whl"))
                    continue;

                // A plain string replace of the requested version, e.g. "pkg-1.0-py3-none-any.whl"
                // to "pkg-1.1-py3-none-any.whl". A file name without that text is skipped.
                var newFileName = entry.FileName_Text.Replace(purl.Version, newVersion);
                if (newFileName == entry.FileName_Text)
                    continue;

                var repackagedFile = await this.RepackageFileAsync(entry, newVersion, comments).ConfigureAwait(false);
                output.Add((repackagedFile, newFileName));
            }
        }
        catch
        {
            // When any wheel fails, streams already built are disposed and nothing is added.
            foreach (var (stream, _) in output)
            {
                stream.Dispose();
            }

            throw;
        }

        // With no target, the files go back into this feed.
        toFeed ??= this;
        foreach (var (stream, fileName) in output)
        {
            await toFeed.AddPackageAsync(stream, InstallPackageOptions.Default, new PackageInstallMetadata { FileName = fileName }, cancellationToken).ConfigureAwait(false);
        }

        // The promotion is recorded under the original name, version and group, together with both
        // feed names and the new version.
        if (toFeed.FeedId != this.FeedId)
        {
            // This way, cross-feed promotions of PyPI packages will be logged, but same-feed repackages won't
            await DB.Packages_RecordPackagePromotionAsync(purl.Name.Name, purl.Version, purl.Name.Group, this.FeedName, toFeed.FeedName, repackagedBy, comments, newVersion).ConfigureAwait(false);
        }
    }

    async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
    {
        // All legacy rows for this feed are loaded before the import starts.
        var legacyPackages = await DB.Legacy_GetPypiPackagesAsync(this.FeedId).ConfigureAwait(false);
        await this.ImportLegacyPackageDataAsync(
            context,
            legacyPackages,
            async old =>
            {
                // The stored purl uses the normalized version string. The file qualifier is
                // URI-escaped, so a space in a file name becomes %20 while hyphens and dots stay.
                var ver = PackageVersion<PypiVersion>.Parse(old.Version_Text);
                var purl = new PackageVersionId(new("pypi", old.Package_Name), ver.ToNormalizedUniqueString(), "file=" + Uri.EscapeDataString(old.File_Name!));

                if (context.VerboseLogging)
                    this.LogInformation($"Importing {purl}...");

                // Imported rows are always marked listed and keep their legacy dates, counts,
                // manifest bytes and hashes.
                var packageVersionId = await DB.FeedPackageVersions_ImportDataAsync(
                    feedId: this.FeedId,
                    purl.Name.Type,
                    purl.Name.Group,
                    purl.Name.Name,
                    purl.Version,
                    purl.Qualifier!,
                    Published_Date: old.Published_Date,
                    packageSize: old.Package_Size,
                    downloadCount: old.Download_Count,
                    LastDownloaded_Date: old.LastDownloaded_Date,
                    cachedIndicator: old.Cached_Indicator,
                    Listed_Indicator: YNIndicator.Yes,
                    Manifest_Bytes: old.PackageMetadata_Bytes,
                    Hash_MD5_Bytes: old.MD5Hash_Bytes,
                    Hash_SHA1_Bytes: old.SHA1Hash_Bytes,
                    Hash_SHA256_Bytes: old.SHA256Hash_Bytes,
                    Hash_SHA512_Bytes: old.SHA512Hash_Bytes,
                    FileName_Text: old.File_Name!
                ).ConfigureAwait(false);

                // Hands the base import the new row ID, the parsed version and the legacy download
                // count. A returned ID is assumed.
                return (packageVersionId!.Value, ver, old.Download_Count);
            },
            cancellationToken
        ).ConfigureAwait(false);
    }


    /// <summary>
    /// Adapts a stored row and the feed's API endpoint into the IPypiPackage shape.
    /// </summary>
    private sealed class LocalPackage(FeedPackageVersions_Extended row, string endpointUrl) : LocalPackageMetadata(row), IPypiPackage
    {
        public string FileName => this.PUrl.Qualifier!["file"]!;
        /// <summary>
        /// Prefixes the endpoint, so DownloadUrl is taken as relative to the feed's "simple" URL.
        /// </summary>
        public string Url => endpointUrl + ((IPackageMetadata)this).DownloadUrl;
        public string? RequiresPython => this.Manifest.RequiresPython;

        /// <summary>
        /// A new dictionary is built on each read, holding only the hashes present as lowercase
        /// hex; bytes 0xAB 0x01 give "ab01".
        /// </summary>
        public Dictionary<string, string> Hashes
        {
            get
            {
                var hashes = new Dictionary<string, string>();

                if (this.MD5 != null)
                    hashes.Add("md5", Convert.ToHexString(this.MD5).ToLowerInvariant());
                if (this.SHA1 != null)
                    hashes.Add("sha1", Convert.ToHexString(this.SHA1).ToLowerInvariant());
                if (this.SHA256 != null)
                    hashes.Add("sha256", Convert.ToHexString(this.SHA256).ToLowerInvariant());
                if (this.SHA512 != null)
                    hashes.Add("sha512", Convert.ToHexString(this.SHA512).ToLowerInvariant());

                return hashes;
            }
        }

        /// <summary>
        /// Returns one group named after the package, with each dependency string split into a name
        /// and the rest.
        /// </summary>
        public IReadOnlyCollection<DisplayableDependencyGroup> DependencyGroups => [new(this.Name, this.Manifest.Dependencies.Select(d => new Dependency(d)))];
        public IReadOnlyList<TitledItem<FormattedText>> DisplayProperties
        {
            get
            {
                // Capacity 3 matches the three optional entries; blank values are left out.
                var list = new List<TitledItem<FormattedText>>(3);

                if (!string.IsNullOrWhiteSpace(this.Manifest.Author))
                    list.Add(new("Author", new(this.Manifest.Author, TextFormat.Text)));

                if (!string.IsNullOrWhiteSpace(this.Manifest.Maintainer))
                    list.Add(new("Maintainer", new(this.Manifest.Maintainer, TextFormat.Text)));

                // The homepage is shown as an HTML link whose text and target are both the URL.
                if (!string.IsNullOrWhiteSpace(this.Manifest.Homepage))
                    list.Add(new TitledItem<FormattedText>("Homepage", new(new A(this.Manifest.Homepage, this.Manifest.Homepage).ToString(), TextFormat.Html)));

                return list;
            }
        }
        public string PossiblyNonnormalizedName => this.Manifest.Name;
        /// <summary>
        /// Deprecation outranks listing: a deprecated package reports its reason or a default
        /// message even when unlisted. Listed, non-deprecated packages return null.
        /// </summary>
        public string? Yanked => (this.Deprecated, this.Listed, this.DeprecationReason) switch
        {
            (true, _, var r) => r ?? "package has been deprecated",
            (_, false, _) => "unlisted",
            (_, _, _) => null,
        };

        public override string ?Summary => this.Manifest.Summary;
        public FormattedText Description => new(this.Manifest.Description, TextFormat.Markdown);

        private sealed class Dependency : IDisplayableDependency
        {
            public Dependency(string s)
            {
                // Splits at the first space into at most two parts: "requests >=2.0" gives name
                // "requests" and version ">=2.0", while "numpy" gives an empty version.
                var split = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                this.DisplayName = split[0];
                if (split.Length == 2)
                    this.DisplayVersion = split[1];
                else
                    this.DisplayVersion = string.Empty;
            }
            public string DisplayName { get; }
            public string DisplayVersion { get; }
        }
    }
    /// <summary>
    /// Passes the streams to the base class and keeps the file names in the same order in
    /// FileNames.
    /// </summary>
    private sealed class PypiRepackagedOutput(IEnumerable<(Stream, string)> files) : RepackagedOutput(files.Select(f => f.Item1))
    {
        public IReadOnlyList<string> FileNames { get; } = files.Select(f => f.Item2).ToList();
    }
}
