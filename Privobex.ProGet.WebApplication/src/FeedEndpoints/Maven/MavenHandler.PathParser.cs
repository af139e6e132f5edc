/*
 * Turns a Maven repository request path into group id, artifact id, version and file name, and
 * derives further values from them. Parse unescapes each path segment, moves a trailing checksum
 * suffix into HashAlgorithm, then takes the version and file segments from the end and joins the
 * leading segments with dots into the group id. Version, FileName and PackageType are recomputed
 * on every read, and each one builds on the one before it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven;

internal sealed class MavenPathParser
{
    private MavenPathParser(
        string? groupId,
        string? artifactId,
        string? version,
        string? rawFileName,
        MavenArtifactHashAlgorithm? hash
    )
    {
        GroupId = groupId;
        ArtifactId = artifactId;
        RawVersion = version;
        RawFileName = rawFileName;
        HashAlgorithm = hash;
    }

    public string? GroupId { get; }
    public string? ArtifactId { get; }
    public string? RawVersion { get; }

    public string? RawFileName { get; }

    /// <summary>
    /// A path ending in maven-metadata.xml, with or without a checksum suffix, leaves RawFileName
    /// null, while every other parsed path has one.
    /// </summary>
    public bool IsMetadataRequest => this.RawFileName is null;

    /// <summary>
    /// The null-conditional comparison is true only when RawVersion is non-null, which lets the
    /// attribute promise that to callers.
    /// </summary>
    [MemberNotNullWhen(true, nameof(RawVersion))]
    public bool IsSnapshotVersion => this.RawVersion?.EndsWith("-SNAPSHOT") == true;

    public string? Version
    {
        get
        {
            if (!this.IsSnapshotVersion)
                return this.RawVersion;

            // For RawVersion "1.0-SNAPSHOT" and file "lib-1.0-12345678.123456-3.jar" this yields
            // "1.0", and the timestamp and build match is then appended to give
            // "1.0-12345678.123456-3"; a file named "lib-1.0-SNAPSHOT.jar" gives just "1.0".
            var beforeSuffix = this.RawVersion![..this.RawVersion.LastIndexOf("-SNAPSHOT")];

            if (this.RawFileName is null)
                return beforeSuffix;

            string artifactPrefix = this.ArtifactId + "-" + beforeSuffix; // for example "UPack.Core-1.0-SNAPSHOT"

            if (this.RawFileName.StartsWith(artifactPrefix))
            {
                var match = Regex.Match(this.RawFileName.Substring(artifactPrefix.Length), @"^-[0-9]{8}\.[0-9]{6}-[^\-\.]+");
                if (match.Success)
                    return beforeSuffix + match.Value;
            }

            return beforeSuffix;
        }
    }

    /// <summary>
    /// Restores the checksum suffix that Parse stripped; any algorithm not listed, MD5 included,
    /// falls through to ".md5".
    /// </summary>
    public string? RawFileNameWithHash => this.HashAlgorithm switch
    {
        null => this.RawFileName,
        MavenArtifactHashAlgorithm.SHA1 => this.RawFileName + ".sha1",
        MavenArtifactHashAlgorithm.SHA256 => this.RawFileName + ".sha256",
        MavenArtifactHashAlgorithm.SHA512 => this.RawFileName + ".sha512",
        _ => this.RawFileName + ".md5"
    };

    /// <summary>
    /// Gets just the filename part without a file extension
    /// </summary>
    public string? FileName
    {
        get
        {
            // Requires a file name, so it must not be read on a metadata request. For
            // "lib-1.2-sources.jar" at version "1.2" the prefix "lib-1.2" matches and is returned,
            // while a name that does not start with it only loses its last extension.
            string artifactPrefix = ArtifactId + "-" + Version;

            if (RawFileName!.StartsWith(artifactPrefix))
                return artifactPrefix;

            if (!RawFileName.Contains('.'))
                return RawFileName;

            var lastDotIdx = RawFileName.LastIndexOf('.');
            return RawFileName.Substring(0, lastDotIdx);
        }
    }

    public string? PackageType
    {
        get
        {
            if (RawFileName is null || RawVersion is null)
                return null;

            string? afterPackageType = null;

            // FileName is a prefix of the file name, so the remainder here is the classifier plus
            // the extension: "lib-1.2-sources.jar" leaves "-sources.jar" and "lib-1.2.jar" leaves
            // ".jar".
            string artifactPrefix = this.FileName!;

            if (RawFileName.StartsWith(artifactPrefix))
                afterPackageType = RawFileName[artifactPrefix.Length..];
            else
                return null;

            // For "lib-1.0-SNAPSHOT-sources.jar", Version is "1.0" and FileName is "lib-1.0", so
            // "-SNAPSHOT" stays in the remainder and is cut off below.
            if (IsSnapshotVersion)
            {
                // strip "-SNAPSHOT" from "-SNAPSHOT-softwarepkg.upack"
                if (afterPackageType.StartsWith("-SNAPSHOT"))
                    return afterPackageType[("-SNAPSHOT".Length)..];

                // strip "-20220802.170427-1" from "-20220802.170427-1-softwarepkg.upack"
                var match = Regex.Match(afterPackageType, @"^-[0-9]{8}\.[0-9]{6}-[^\-\.]+");
                if (match.Success)
                    afterPackageType = afterPackageType[match.Length..];
            }

            return afterPackageType;
        }
    }

    public MavenArtifactHashAlgorithm? HashAlgorithm { get; }

    public static MavenPathParser? Parse(string url)
    {
        MavenArtifactHashAlgorithm? hashExt = null;

        string? version;
        string? fileName;
        int groupIdCount;

        // Leading and trailing slashes are trimmed first, so "/org/acme/lib/1.2/lib-1.2.jar/"
        // gives five segments.
        var parts = url.Trim('/')
            .Split('/')
            .Select(Uri.UnescapeDataString)
            .ToArray();

        if (parts.Length < 3)
            return null;

        var filename = parts[parts.Length - 1];

        // Suffixes are matched case-insensitively and at most one is removed; the remaining name
        // decides the rest of the parse.
        if (filename.EndsWith(".sha1", StringComparison.OrdinalIgnoreCase))
        {
            filename = filename.Substring(0, filename.Length - ".sha1".Length);
            hashExt = MavenArtifactHashAlgorithm.SHA1;
        }
        else if (filename.EndsWith(".md5", StringComparison.OrdinalIgnoreCase))
        {
            filename = filename.Substring(0, filename.Length - ".md5".Length);
            hashExt = MavenArtifactHashAlgorithm.MD5;
        }
        else if (filename.EndsWith(".sha256", StringComparison.OrdinalIgnoreCase))
        {
            filename = filename.Substring(0, filename.Length - ".sha256".Length);
            hashExt = MavenArtifactHashAlgorithm.SHA256;
        }
        else if (filename.EndsWith(".sha512", StringComparison.OrdinalIgnoreCase))
        {
            filename = filename.Substring(0, filename.Length - ".sha512".Length);
            hashExt = MavenArtifactHashAlgorithm.SHA512;
        }

        if (string.Equals(filename, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
        {
            string third_last = parts[parts.Length - 2];
            // A metadata file under a segment starting with a digit is treated as version-level:
            // "org/acme/lib/1.2/maven-metadata.xml" gives group "org.acme" and version "1.2",
            // while "org/acme/lib/maven-metadata.xml" gives group "org.acme" and no version.
            if (Char.IsDigit(third_last[0]))
            {
                fileName = null;
                groupIdCount = parts.Length - 3;
                version = third_last;
            }
            else
            {
                fileName = null;
                groupIdCount = parts.Length - 2;
                version = null;
            }
        }
        else
        {
            fileName = filename;
            version = parts[parts.Length - 2];
            groupIdCount = parts.Length - 3;
        }

        // At least one group segment must come before the artifact; "lib/1.2/lib-1.2.jar" gives a
        // count of zero and returns null.
        if (groupIdCount < 1)
            return null;

        return new MavenPathParser(
            groupId: string.Join(".", parts.Take(groupIdCount)),
            artifactId: parts[groupIdCount],
            version: version,
            rawFileName: fileName,
            hash: hashExt
        );
    }
}

/// <summary>
/// Each implementation returns false when the request's method or path is not one it serves, and
/// true once it has handled the request.
/// </summary>
internal abstract class MavenRequestSubHandler
{
    public abstract Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl);
}
