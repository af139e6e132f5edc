/*
 * Provides a Composer package feed. It loads feed rows from the database, maps each package to a
 * storage path of the form group/name/name-version.zip, and bulk-imports zip archives from a drop
 * folder. Import parses the group, name and version from each file's path relative to the drop
 * folder, passes the open stream to AddPackageAsync, and can afterwards delete imported files and
 * prune the folders left empty. Stored package rows are wrapped in a nested class that reads the
 * manifest and opens the stored archive through the owning feed to find a readme.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Composer;

/// <summary>
/// Represents a Composer feed.
/// </summary>
public sealed partial class ComposerFeed : PackageFeed<FeedPackageVersions_Extended, ComposerVersion, ComposerManifest, IComposerPackage, ComposerConnector>
{
    /// <summary>
    /// Initializes a new <see cref="ComposerFeed"/> instance.
    /// </summary>
    /// <param name="f">Row representing the feed's data.</param>
    public ComposerFeed(Data.Tables.Feeds f) : base(f) { }

    /// <inheritdoc />
    public override IEnumerable<string> PackageFileExtensions { get; } = [".zip"];

    /// <inheritdoc />
    public override string DefaultRootStoragePath => ProGetConfig.Storage.ComposerPackagesLibrary;
    /// <inheritdoc />
    public override bool HasMultiplePackagesPerVersion
        => false;
    /// <inheritdoc />
    protected override PackageFileArchiveType ArchiveType
        => PackageFileArchiveType.Zip;

    /// <summary>
    /// Gets a Composer feed by id.
    /// </summary>
    /// <param name="feedId">Feed Id.</param>
    /// <returns>Feed instance or null if not found.</returns>
    public static ComposerFeed? GetComposerFeed(int feedId)
    {
        // Returns null when no feed row matches the id.
        var f = DB.Feeds_GetFeed(feedId: feedId);
        return f == null ? null : new ComposerFeed(f);
    }
    /// <summary>
    /// Gets a Composer feed by name.
    /// </summary>
    /// <param name="feedName">Feed name.</param>
    /// <returns>Feed instance or null if not found.</returns>
    public static ComposerFeed? GetComposerFeed(string? feedName)
    {
        // Returns null when no feed row matches the name.
        var f = DB.Feeds_GetFeed(feedName: feedName);
        return f == null ? null : new ComposerFeed(f);
    }

    /// <inheritdoc />
    protected override IComposerPackage GetLocalPackage(FeedPackageVersions_Extended row)
        => new LocalPackage(row, this);
    /// <inheritdoc />
    protected override string GetStoragePath(PackageVersionId purl)
        => $"{purl.Name.Group}/{purl.Name.Name}/{purl.Name.Name}-{purl.Version}.zip";

    /// <inheritdoc />
    public override async Task ImportPackagesAsync(string dropPath, bool deleteAfterImport, bool allowOverwrite, bool excludePrevious, bool importModifiedDate, CancellationToken cancellationToken)
    {
        foreach (var artifactPath in Directory.EnumerateFiles(dropPath, "*", SearchOption.AllDirectories))
        {
            // Each file is handled on its own, so a failure is logged and the loop moves on to the
            // next file.
            try
            {
                var artifactFile = new FileInfo(artifactPath);

                // ignore anything that doesn't match the regex
                var match = FileNameRegex().Match(artifactFile.FullName.Substring(dropPath.Length).TrimStart('\\').TrimStart('/').Replace('\\', '/'));
                // For a drop path of /drop and a file at /drop/acme/lib-1.2.3.zip, the relative
                // path is "acme/lib-1.2.3.zip", giving group 1 "acme/lib" and group 2 "1.2.3".
                if (!match.Success)
                {
                    this.LogDebug("Ignoring " + artifactPath + ", could not extract name and version from file name.  Ensure files are named \"<GROUP>/<NAME>-<VERSION>.zip>\".");
                    continue;
                }

                // Splitting into at most two parts turns "acme/lib" into group "acme" and name
                // "lib", and "a/b/c" into "a" and "b/c". A bare "lib" yields one part and the file
                // is skipped.
                var name = match.Groups[1].Value.Split(['/'], 2);
                if (name.Length != 2)
                {
                    this.LogDebug("Ignoring " + artifactPath + ", could not extract name and version from file name.  Ensure files are named \"<GROUP>/<NAME>-<VERSION>.zip>\".");
                    continue;
                }

                var version = match.Groups[2].Value;
                this.LogInformation("Importing artifact " + artifactPath);
                using var fileStream = artifactFile.OpenRead();
                // Element 1 is the package name and element 0 is the group. Published keeps the
                // file's last write time only when importModifiedDate is set.
                var addPackageResult = await this.AddPackageAsync(
                    fileStream,
                    allowOverwrite ? InstallPackageOptions.Overwrite : InstallPackageOptions.Default,
                    new PackageInstallMetadata
                    {
                        FileName = artifactFile.Name,
                        PUrl = new PackageVersionId(new(FeedType.Composer, name[1], name[0]), version),
                        Published = importModifiedDate ? artifactFile.LastWriteTimeUtc : null
                    },
                    cancellationToken
                ).ConfigureAwait(false);

                if (deleteAfterImport)
                {
                    // The stream is closed first because the using declaration would otherwise
                    // keep the file open until the end of the iteration, which can block the
                    // delete.
                    fileStream.Dispose();
                    System.IO.File.Delete(artifactFile.FullName);
                }
            }
            catch (Exception ex)
            {
                this.LogError("Error importing " + artifactPath + ": " + ex.Message, ex);
            }
        }

        if (deleteAfterImport)
        {
            // This runs only after every file has been processed. It removes each folder that has
            // no files or subfolders, then climbs its ancestors.
            foreach (var folderPath in Directory.EnumerateDirectories(dropPath, "*", SearchOption.AllDirectories))
            {
                var folder = new DirectoryInfo(folderPath);
                if (!folder.EnumerateFiles().Any() && !folder.EnumerateDirectories().Any())
                {
                    Directory.Delete(folderPath);
                    DirectoryInfo? parentDir = folder.Parent;

                    // Walks up while each parent is empty, stopping at the drop folder itself so
                    // it is never deleted; the comparison is an exact string match on the full
                    // paths with any trailing separator removed.
                    while (parentDir != null && Path.TrimEndingDirectorySeparator(parentDir.FullName) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(dropPath)))
                    {
                        if (parentDir.EnumerateFiles().Any() || parentDir.EnumerateDirectories().Any())
                            break; // directory has files or folders in it; stop going back to parents

                        Directory.Delete(parentDir.FullName);
                        parentDir = parentDir.Parent;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The greedy first group splits at the last hyphen whose remainder still starts with three
    /// dot-separated numbers. For "acme/my-lib-2.0.1-beta.zip" the name is "acme/my-lib" and the
    /// version is "2.0.1-beta". ExplicitCapture keeps only the two named groups.
    /// </summary>
    [GeneratedRegex("""(?<1>.+)-(?<2>[0-9]+\.[0-9]+\.[0-9]+.*)\.zip""", RegexOptions.ExplicitCapture)]
    private static partial Regex FileNameRegex();

    /// <summary>
    /// Wraps a stored package row. It keeps the feed so the package file can be opened later.
    /// </summary>
    private sealed class LocalPackage(FeedPackageVersions_Extended row, ComposerFeed feed) : LocalPackageMetadata(row), IComposerPackage
    {
        ComposerManifest IComposerPackage.Manifest => this.Manifest;
        /// <summary>
        /// Summary and Description both come from the manifest's description and are null or empty
        /// when there is no manifest.
        /// </summary>
        public override string? Summary => this.Manifest?.Description;
        public FormattedText Description => new(this.Manifest?.Description, TextFormat.Text);
        /// <summary>
        /// Looks for a readme inside the stored archive and returns it as Markdown. If there is no
        /// stream, no matching entry or any exception, it falls back to the plain-text manifest
        /// description.
        /// </summary>
        public async ValueTask<FormattedText> GetDescriptionAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var s = await feed.OpenLocalPackageAsync(this.PUrl, OpenPackageOptions.Default, cancellationToken).ConfigureAwait(false);
                if (s != null)
                {
                    // leaveOpen is true, so the archive leaves the package stream for its own
                    // using declaration to dispose.
                    using var zip = new ZipArchive(s, ZipArchiveMode.Read, true);
                    // The match is a case-insensitive suffix on the full entry path, taken from
                    // the manifest's Readme or "README.md" by default. The first entry in archive
                    // order wins, which can be a nested file such as "docs/README.md".
                    var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(this.Manifest?.Readme ?? "README.md", StringComparison.OrdinalIgnoreCase));
                    if (entry != null)
                    {
                        using var readmeStream = entry.Open();
                        using var reader = new StreamReader(readmeStream);
                        return new FormattedText(await reader.ReadToEndAsync(), TextFormat.Markdown);
                    }
                }
            }
            catch { return this.Description; }

            return this.Description;
        }
    }
}
