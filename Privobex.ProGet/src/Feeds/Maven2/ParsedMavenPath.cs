using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Maven2;

/// <summary>
/// Parses a raw Maven artifact path into its <c>groupPath</c> (<see cref="GroupId" />), <c>artifactId</c>
/// (<see cref="ArtifactId" />), <c>version</c> (<see cref="Version" />), and <c>filename</c> (<see cref="FileName"/>)
/// components, and can convert the result to a <see cref="PackageNameId" /> and a <see cref="PackageVersionId" />.
/// </summary>
public sealed partial class ParsedMavenPath
{
    /// <summary>
    /// Gets the original raw Maven artifact path from the client.
    /// </summary>
    public string OriginalPath { get; }
    /// <summary>
    /// Gets the groupId for the client request.
    /// </summary>
    public string? GroupId { get; }
    /// <summary>
    /// Gets the artifactId for the client request.
    /// </summary>
    public string? ArtifactId { get; }
    /// <summary>
    /// Gets the version for the client request.
    /// </summary>
    public string? Version { get; }
    /// <summary>
    /// Gets the filename for the client request.
    /// </summary>
    public string? FileName { get; }
    /// <summary>
    /// Gets the hash extension (such as <c>.sha1</c>) for hash files.
    /// </summary>
    public string? HashExtension { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ParsedMavenPath"/> class.
    /// </summary>
    /// <param name="originalPath">Full relative path from ProGet.</param>
    public ParsedMavenPath(string originalPath)
    {
        this.OriginalPath = originalPath;

        // Segments are URL-decoded after splitting, so an encoded '/' stays inside one segment.
        // The stack puts the last path segment on top.
        var parts = new Stack<string>(originalPath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Uri.UnescapeDataString));

        // Only a last segment containing a dot is treated as a file name; otherwise it stays on
        // the stack as a version or name. A path ending in a slash names a directory.
        if (!originalPath.EndsWith('/') && parts.TryPeek(out var ourFilename) && ourFilename.Contains('.'))
        {
            var match = HashFileRegex().Match(ourFilename);
            if (match.Success)
            {
                this.HashExtension = match.Groups[1].Value;
                // The file name drops the checksum extension, so "a-1.0.jar.sha1" gives FileName
                // "a-1.0.jar" with HashExtension ".sha1".
                this.FileName = ourFilename[..^this.HashExtension.Length];
            }
            else
            {
                this.FileName = ourFilename;
            }

            parts.Pop();
        }

        if (parts.TryPeek(out var ourVersion))
        {
            // A segment is taken as the version if it starts with a digit or ends with -SNAPSHOT.
            // It is also taken when a file other than maven-metadata.xml follows it, because
            // artifact files always sit in a version folder. Metadata can sit at the artifact
            // level, so that case needs one of the first two tests.
            if (char.IsNumber(ourVersion[0]) || ourVersion.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase) || (this.FileName != null && !this.FileName.Equals("maven-metadata.xml", StringComparison.OrdinalIgnoreCase)))
            {
                this.Version = ourVersion;
                parts.Pop();
            }
        }

        if (parts.TryPop(out var nextItem))
        {
            // With a single segment left, that segment becomes the group and no artifact is set,
            // so TryGetNameId fails.
            if (parts.Count == 0)
            {
                this.GroupId = nextItem;
                return;
            }

            this.ArtifactId = nextItem;
        }

        if (parts.Count == 0)
            return;

        // The stack is reversed back into path order and joined with dots, so "org/apache/commons"
        // becomes "org.apache.commons".
        this.GroupId = string.Join('.', parts.Reverse());
    }

    /// <summary>
    /// Gets a value indicating whether parsing was successful and <see cref="GroupId" /> and <see cref="ArtifactId"/> were set.
    /// </summary>
    /// <param name="nameId">If parsing was successful, receives the <see cref="PackageNameId" />; otherwise <c>null</c>.</param>
    /// <returns><c>true</c> if parsing was successful; otherwise <c>false</c>.</returns>
    public bool TryGetNameId([NotNullWhen(true)] out PackageNameId? nameId)
    {
        if (this.GroupId == null || this.ArtifactId == null)
        {
            nameId = null;
        }
        else
        {
            nameId = new(FeedType.Maven2, this.ArtifactId, this.GroupId);
        }

        return nameId != null;
    }
    /// <summary>
    /// Gets a value indicating whether parsing was successful and <see cref="GroupId" />, <see cref="ArtifactId" />, <see cref="Version" />, and <see cref="FileName" /> were set.
    /// </summary>
    /// <param name="purl">If parsing was successful, receives the <see cref="PackageVersionId" />; otherwise <c>null</c>.</param>
    /// <returns><c>true</c> if parsing was successful; otherwise <c>false</c>.</returns>
    public bool TryGetPUrl([NotNullWhen(true)] out PackageVersionId? purl)
    {
        // Metadata files and paths with no version or file cannot name a single package version.
        if (this.ArtifactId == null || this.Version == null || this.FileName == null || this.FileName.Equals("maven-metadata.xml", StringComparison.OrdinalIgnoreCase) || !this.TryGetNameId(out var ourPackageName))
        {
            purl = null;
            return false;
        }

        var fileVersion = this.Version;

        // Snapshots are weird, their version is stored in the file name.
        if (this.Version.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase)
            && FileName.StartsWith(this.ArtifactId + "-", StringComparison.OrdinalIgnoreCase)
        )
        {
            // For a -SNAPSHOT folder the resolved timestamped version is read from the file name.
            // For example, "lib-1.0-20240131.235959-7.jar" yields "1.0-20240131.235959-7", and the
            // folder version is used if the file does not carry one.
            var match = VersionExtractorRegex().Match(FileName[(this.ArtifactId + "-").Length..]);
            if (match.Success && PackageVersion<Maven2Version>.TryParse(match.Groups["ver"].Value, null, out var fileSnapshotVersion))
            {
                if (fileSnapshotVersion.ParsedVersion?.IsSnapshot == true)
                {
                    fileVersion = fileSnapshotVersion.OriginalString;
                }
            }
        }

        var filePart = ourPackageName.Name + "-" + fileVersion;
        PUrlQualifier? ourPackageExtension;
        // The .pom is the package's main file and gets no qualifier. Other files sharing the
        // name-version prefix record the rest as type, for example "-sources.jar" or ".jar".
        // Unrelated names record the whole file name.
        if (this.FileName.Equals(filePart + ".pom", StringComparison.OrdinalIgnoreCase))
        {
            ourPackageExtension = null;
        }
        else if (this.FileName.StartsWith(filePart, StringComparison.OrdinalIgnoreCase))
        {
            ourPackageExtension = new PUrlQualifier("type=" + this.FileName[filePart.Length..]);
        }
        else
        {
            ourPackageExtension = new PUrlQualifier("file=" + this.FileName);
        }

        purl = new(ourPackageName, fileVersion, ourPackageExtension ?? default);
        return true;
    }

    [GeneratedRegex(@"(?<1>\.(sha1|md5|sha256|sha512))$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture)]
    private static partial Regex HashFileRegex();
    [GeneratedRegex("^(?<ver>.*-?\\d{8}\\.\\d{6}-\\d+).*$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex VersionExtractorRegex();
}
