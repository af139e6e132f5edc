/*
 * Parses a Maven repository request path into group, artifact, version, file name and an optional
 * checksum suffix, and derives the resolved version, base file name and package type from those
 * parts. Parse is the only way to build an instance, and every derived property is computed on
 * each read from the stored raw values.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Maven;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven;

internal sealed partial class MavenPath
{
    private MavenPath(string groupId, string artifactId, string? version, string? rawFileName, MavenArtifactHashAlgorithm? hash)
    {
        this.GroupId = groupId;
        this.ArtifactId = artifactId;
        this.RawVersion = version;
        this.RawFileName = rawFileName;
        this.HashAlgorithm = hash;
    }

    public string GroupId { get; }
    public string ArtifactId { get; }
    public string? RawVersion { get; }
    public string? RawFileName { get; }
    public bool IsMetadataRequest => this.RawFileName is null;
    /// <summary>
    /// True when the version segment ends with -SNAPSHOT, which switches Version and PackageType to
    /// snapshot handling.
    /// </summary>
    public bool IsSnapshotVersion => this.RawVersion?.EndsWith("-SNAPSHOT") == true;
    /// <summary>
    /// For a snapshot file named with a timestamp, the timestamp is folded into the version. For
    /// example, artifact lib, version 1.0-SNAPSHOT and file lib-1.0-12345678.123456-3.jar give
    /// 1.0-12345678.123456-3. A file named lib-1.0-SNAPSHOT.jar, or a metadata request, gives just
    /// 1.0.
    /// </summary>
    public string? Version
    {
        get
        {
            if (!this.IsSnapshotVersion)
                return this.RawVersion;

            var baseVersion = this.RawVersion![..this.RawVersion.LastIndexOf("-SNAPSHOT")];

            if (this.RawFileName is null)
                return baseVersion;

            var prefix = this.ArtifactId + "-" + baseVersion;
            if (this.RawFileName.StartsWith(prefix))
            {
                var match = UniqueSnapshotVersionPattern().Match(this.RawFileName[prefix.Length..]);
                if (match.Success)
                    return baseVersion + match.Value;
            }

            return baseVersion;
        }
    }
    /// <summary>
    /// Appends the checksum extension stripped by Parse. Any algorithm other than the three SHA
    /// variants maps to .md5.
    /// </summary>
    public string? RawFileNameWithHash => this.HashAlgorithm == null ? this.RawFileName : this.RawFileName + (this.HashAlgorithm switch
    {
        MavenArtifactHashAlgorithm.SHA1 => ".sha1",
        MavenArtifactHashAlgorithm.SHA256 => ".sha256",
        MavenArtifactHashAlgorithm.SHA512 => ".sha512",
        _ => ".md5"
    });
    /// <summary>
    /// Requires RawFileName to be set, so it should only be read when IsMetadataRequest is false.
    /// It returns artifact-version when the file starts with it; otherwise it returns the name
    /// without its last extension.
    /// </summary>
    public string? FileName
    {
        get
        {
            var nameWithoutVersion = this.ArtifactId + "-" + this.Version;
            if (this.RawFileName!.StartsWith(nameWithoutVersion))
                return nameWithoutVersion;
            else if (!this.RawFileName.Contains('.'))
                return this.RawFileName;
            else
                return this.RawFileName[..this.RawFileName.LastIndexOf('.')];
        }
    }
    /// <summary>
    /// The package type is the remainder after FileName, such as .jar or -sources.jar. For
    /// lib-1.0-SNAPSHOT.jar, FileName is lib-1.0, so the remainder -SNAPSHOT.jar has that marker
    /// removed, leaving .jar.
    /// </summary>
    public string? PackageType
    {
        get
        {
            if (this.RawFileName is null || this.RawVersion is null)
                return null;

            string? type = null;

            var nameWithoutVersion = this.FileName!;
            if (this.RawFileName.StartsWith(nameWithoutVersion))
                type = this.RawFileName[nameWithoutVersion.Length..];
            else
                return null;

            if (this.IsSnapshotVersion)
            {
                if (type.StartsWith("-SNAPSHOT"))
                {
                    return type["-SNAPSHOT".Length..];
                }
                else
                {
                    // Strips a leading timestamp-build segment when the version itself did not
                    // absorb it.
                    var match = UniqueSnapshotVersionPattern().Match(type);
                    if (match.Success)
                        type = type[match.Length..];
                }
            }

            return type;
        }
    }
    public MavenArtifactHashAlgorithm? HashAlgorithm { get; }

    public static MavenPath? Parse(string url)
    {
        MavenArtifactHashAlgorithm? hash = null;

        string? version = null;
        string? rawFileName = null;
        int groupStartIndex;

        var parts = url
            .Trim('/')
            .Split('/')
            .Select(Uri.UnescapeDataString)
            .ToArray();
        if (parts.Length < 3)
            return null;

        // The checksum suffix is removed first and matched case-insensitively, so
        // maven-metadata.xml.sha1 is still recognised as a metadata request.
        var fileName = parts[^1];
        if (fileName.EndsWith(".sha1", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".sha1".Length];
            hash = MavenArtifactHashAlgorithm.SHA1;
        }
        else if (fileName.EndsWith(".md5", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".md5".Length];
            hash = MavenArtifactHashAlgorithm.MD5;
        }
        else if (fileName.EndsWith(".sha256", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".sha256".Length];
            hash = MavenArtifactHashAlgorithm.SHA256;
        }
        else if (fileName.EndsWith(".sha512", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".sha512".Length];
            hash = MavenArtifactHashAlgorithm.SHA512;
        }

        if (string.Equals(fileName, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
        {
            var token = parts[^2];
            // A version folder is assumed only when the segment before the metadata file starts
            // with a digit; otherwise that segment is taken as the artifact.
            if (char.IsDigit(token[0]))
            {
                groupStartIndex = parts.Length - 3;
                version = token;
            }
            else
            {
                groupStartIndex = parts.Length - 2;
            }
        }
        else
        {
            // For com/example/lib/1.0/lib-1.0.jar, the version is 1.0, the artifact is lib and the
            // group is com.example.
            rawFileName = fileName;
            version = parts[^2];
            groupStartIndex = parts.Length - 3;
        }

        // At least one segment must remain before the artifact to form the group.
        if (groupStartIndex < 1)
            return null;

        return new MavenPath(string.Join(".", parts.Take(groupStartIndex)), parts[groupStartIndex], version, rawFileName, hash);
    }

    /// <summary>
    /// Matches -, eight digits, a dot, six digits, - and a build token containing no dash or dot.
    /// </summary>
    [GeneratedRegex(@"^-[0-9]{8}\.[0-9]{6}-[^\-\.]+")]
    private static partial Regex UniqueSnapshotVersionPattern();
}
