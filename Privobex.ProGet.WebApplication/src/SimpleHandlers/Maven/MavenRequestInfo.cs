/*
 * Parses the repository path of a Maven request, the part after the feed name, into group,
 * artifact, version, file name and optional checksum type. Parse returns null for paths it cannot
 * map. The derived properties then work out the base or timestamped version and the file type
 * suffix from the raw values. A null file name marks a maven-metadata.xml request.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Maven;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Maven
{
    internal sealed class MavenRequestInfo
    {
        private MavenRequestInfo(string groupId, string artifactId, string version, string rawFileName, MavenArtifactHashAlgorithm? hash)
        {
            this.GroupId = groupId;
            this.ArtifactId = artifactId;
            this.RawVersion = version;
            this.RawFileName = rawFileName;
            this.HashAlgorithm = hash;
        }

        public string GroupId { get; }
        public string ArtifactId { get; }
        public string RawVersion { get; }
        public string RawFileName { get; }
        /// <summary>
        /// Parse leaves the file name null only for maven-metadata.xml, so null here means a
        /// metadata request.
        /// </summary>
        public bool IsMetadataRequest => this.RawFileName == null;
        public bool IsSnapshotVersion => this.RawVersion?.EndsWith("-SNAPSHOT") == true;

        /// <summary>
        /// Strips "-SNAPSHOT" and, when the file name carries a timestamped build, appends that
        /// build. RawVersion "1.0-SNAPSHOT" with file "lib-1.0-12345678.123456-3.jar" gives
        /// "1.0-12345678.123456-3", while file "lib-1.0-SNAPSHOT.jar" gives "1.0".
        /// </summary>
        public string Version
        {
            get
            {
                if (!this.IsSnapshotVersion)
                    return this.RawVersion;

                string version = this.RawVersion.Substring(0, this.RawVersion.LastIndexOf("-SNAPSHOT"));

                if (this.RawFileName == null)
                    return version;

                string prefix = this.ArtifactId + "-" + version;
                if (this.RawFileName.StartsWith(prefix))
                {
                    var match = Regex.Match(this.RawFileName.Substring(prefix.Length), "^-[0-9]{8}\\.[0-9]{6}-[^\\-\\.]+");
                    if (match.Success)
                        return version + match.Value;
                }

                return version;
            }
        }
        /// <summary>
        /// Puts back the checksum suffix that Parse removed, in lowercase, so "lib-1.0.jar" with
        /// SHA1 becomes "lib-1.0.jar.sha1".
        /// </summary>
        public string RawFileNameWithHash
        {
            get
            {
                if (this.HashAlgorithm == null)
                    return this.RawFileName;
                else
                    return this.RawFileName + (this.HashAlgorithm == MavenArtifactHashAlgorithm.SHA1 ? ".sha1" : ".md5");
            }
        }
        /// <summary>
        /// The file type is whatever follows "&lt;artifactId&gt;-&lt;Version&gt;" in the file name:
        /// "lib-1.0.jar" gives ".jar" and "lib-1.0-sources.jar" gives "-sources.jar". For snapshots
        /// a leading "-SNAPSHOT" or timestamp block is removed as well, so "lib-1.0-SNAPSHOT.jar"
        /// gives ".jar". A name that does not start with the prefix yields null.
        /// </summary>
        public string PackageType
        {
            get
            {
                if (this.RawFileName == null || this.RawVersion == null)
                    return null;

                string fileType = null;

                string prefix = this.ArtifactId + "-" + this.Version;
                if (this.RawFileName.StartsWith(prefix))
                    fileType = this.RawFileName.Substring(prefix.Length);
                else
                    return null;

                if (this.IsSnapshotVersion)
                {
                    if (fileType.StartsWith("-SNAPSHOT"))
                    {
                        return fileType.Substring("-SNAPSHOT".Length);
                    }
                    else
                    {
                        var match = Regex.Match(fileType, "^-[0-9]{8}\\.[0-9]{6}-[^\\-\\.]+");
                        if (match.Success)
                            fileType = fileType.Substring(match.Length);
                    }
                }

                return fileType;
            }
        }
        public MavenArtifactHashAlgorithm? HashAlgorithm { get; }

        /// <summary>
        /// The path is split into segments before they are percent-decoded, so an encoded slash
        /// stays inside one segment. For "com/example/lib/1.0/lib-1.0.jar" the file is
        /// "lib-1.0.jar", the version "1.0", the artifact "lib", and the group "com.example",
        /// joined from the remaining segments with dots.
        /// </summary>
        public static MavenRequestInfo Parse(string url)
        {
            MavenArtifactHashAlgorithm? hash = null;

            int delim;

            string rawVersion = null;
            string rawFileName = null;

            var segments = url
                .Trim('/')
                .Split('/')
                .Select(Uri.UnescapeDataString)
                .ToArray();

            if (segments.Length < 3)
                return null;

            string fileName = segments[segments.Length - 1];

            if (fileName.EndsWith(".sha1", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - ".sha1".Length);
                hash = MavenArtifactHashAlgorithm.SHA1;
            }
            else if (fileName.EndsWith(".md5", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - ".md5".Length);
                hash = MavenArtifactHashAlgorithm.MD5;
            }

            // For metadata, a digit at the start of the preceding segment marks a version folder,
            // as in "com/example/lib/1.0/maven-metadata.xml". Otherwise the request is for
            // artifact-level metadata with no version.
            if (string.Equals(fileName, "maven-metadata.xml", StringComparison.OrdinalIgnoreCase))
            {
                string version = segments[segments.Length - 2];
                if (char.IsDigit(version[0]))
                {
                    delim = segments.Length - 3;
                    rawVersion = version;
                }
                else
                {
                    delim = segments.Length - 2;
                }
            }
            else
            {
                rawFileName = fileName;
                rawVersion = segments[segments.Length - 2];

                delim = segments.Length - 3;
            }

            // At least one group segment must come before the artifact, so "lib/1.0/lib-1.0.jar"
            // returns null.
            if (delim < 1)
                return null;

            return new MavenRequestInfo(string.Join(".", segments.Take(delim)), segments[delim], rawVersion, rawFileName, hash);
        }
    }
}
