using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// One artifact (groupId:artifactId) of a Maven feed, from the feed's own rows or from a
    /// connector. Two artifacts are equal when their group and artifact ids are.
    /// </summary>
    public sealed class MavenArtifact : IEquatable<MavenArtifact>
    {
        /// <summary>
        /// A local artifact row; the interners, when given, share the group and artifact id strings
        /// among many artifacts.
        /// </summary>
        public MavenArtifact(MavenArtifacts_Extended row, InstancePool<string>? groupInterner, InstancePool<string>? artifactInterner)
        {
            this.GroupId = groupInterner?.Intern(row.GroupId_Text) ?? row.GroupId_Text;
            this.ArtifactId = artifactInterner?.Intern(row.ArtifactId_Text) ?? row.ArtifactId_Text;
            this.Name = row.Name_Text;
            this.Description = row.Description_Text == null ? null : Encoding.UTF8.GetString(row.Description_Text);
            this.LatestVersion = string.IsNullOrEmpty(row.LatestVersion_Text) ? null : MavenVersion.Parse(row.LatestVersion_Text);
            this.Downloads = row.Download_Count ?? 0;
            this.IsLocal = true;
        }
        /// <summary>
        /// The same artifact seen twice: the latest version is the higher one, downloads are added
        /// up, and it is local if either one is.
        /// </summary>
        public MavenArtifact(MavenArtifact a, MavenArtifact b)
        {
            this.GroupId = a.GroupId;
            this.ArtifactId = a.ArtifactId;
            this.Name = a.Name ?? b.Name;
            this.Description = a.Description ?? b.Description;
            this.LatestVersion = a.LatestVersion == null || b.LatestVersion > a.LatestVersion ? b.LatestVersion : a.LatestVersion;
            this.Downloads = a.Downloads + b.Downloads;
            this.IsLocal = a.IsLocal || b.IsLocal;
        }
        /// <summary>
        /// An artifact known only from a remote maven-metadata.xml.
        /// </summary>
        public MavenArtifact(MavenArtifactVersions versions)
        {
            this.GroupId = versions.GroupId;
            this.ArtifactId = versions.ArtifactId;
            this.LatestVersion = versions.Release ?? versions.Latest;
        }
        /// <summary>
        /// An artifact found in a connector's index; name and description come from the entry with
        /// the highest version.
        /// </summary>
        public MavenArtifact(string groupId, string artifactId, IReadOnlyCollection<ConnectorArtifactData> data)
        {
            this.GroupId = groupId;
            this.ArtifactId = artifactId;
            var latest = data.Where(d => d.Version != null).MaxBy(d => d.Version);
            this.LatestVersion = latest?.Version;
            this.Name = latest?.Name;
            this.Description = latest?.Description;
        }

        public string GroupId { get; }
        public string ArtifactId { get; }
        public string? Name { get; }
        public string? Description { get; }
        public MavenVersion? LatestVersion { get; }
        public long Downloads { get; }
        /// <summary>
        /// True when the artifact is stored in the feed itself rather than only in a connector.
        /// </summary>
        public bool IsLocal { get; }

        public bool Equals(MavenArtifact? other) => other is not null && this.GroupId == other.GroupId && this.ArtifactId == other.ArtifactId;
        public override bool Equals(object? obj) => this.Equals(obj as MavenArtifact);
        public override int GetHashCode() => HashCode.Combine(this.GroupId, this.ArtifactId);
        public override string ToString() => $"{this.GroupId}:{this.ArtifactId}";

        /// <summary>
        /// One version entry of an artifact in a connector's index.
        /// </summary>
        public sealed class ConnectorArtifactData
        {
            public MavenVersion? Version { get; set; }
            public string? Name { get; set; }
            public string? Description { get; set; }
        }
    }
}
