using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// The version list of one artifact, as held in a maven-metadata.xml file.
    /// </summary>
    public sealed class MavenArtifactVersions
    {
        public MavenArtifactVersions(string groupId, string artifactId, IEnumerable<MavenVersion> versions, DateTime? lastUpdated, MavenVersion? release)
        {
            this.GroupId = groupId;
            this.ArtifactId = artifactId;
            this.Versions = versions.Distinct().ToList().AsReadOnly();
            this.LastUpdated = lastUpdated;
            this.Release = release;
        }

        public string GroupId { get; }
        public string ArtifactId { get; }
        public IReadOnlyList<MavenVersion> Versions { get; }
        public DateTime? LastUpdated { get; }
        public MavenVersion? Release { get; }
        /// <summary>
        /// The highest version in the list, or null when it is empty.
        /// </summary>
        public MavenVersion? Latest => this.Versions.Max();

        /// <summary>
        /// The same list with each timestamped snapshot replaced by its "-SNAPSHOT" version, as a
        /// client expects in artifact-level metadata.
        /// </summary>
        public MavenArtifactVersions GenericSnapshots => new(
            this.GroupId,
            this.ArtifactId,
            this.Versions.Select(v => v.GenericSnapshot ?? v),
            this.LastUpdated,
            this.Release
        );

        /// <summary>
        /// Reads artifact-level metadata (versioning/versions/version) or snapshot-level metadata
        /// (versioning/snapshotVersions/snapshotVersion/value).
        /// </summary>
        public static MavenArtifactVersions FromXml(XmlReader reader)
        {
            var doc = XDocument.Load(reader);
            var root = doc.Root ?? throw new InvalidDataException("maven-metadata.xml has no root element.");
            var versioning = root.Element("versioning");

            var versionTexts = (versioning?.Element("versions")?.Elements("version") ?? [])
                .Concat(versioning?.Element("snapshotVersions")?.Elements("snapshotVersion").Select(e => e.Element("value")!).Where(e => e != null) ?? [])
                .Select(e => e.Value.Trim())
                .Where(v => v.Length > 0);

            DateTime? lastUpdated = null;
            if (DateTime.TryParseExact(versioning?.Element("lastUpdated")?.Value.Trim(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
                lastUpdated = d;

            var release = versioning?.Element("release")?.Value.Trim();

            return new MavenArtifactVersions(
                root.Element("groupId")?.Value.Trim() ?? string.Empty,
                root.Element("artifactId")?.Value.Trim() ?? string.Empty,
                versionTexts.Select(MavenVersion.Parse),
                lastUpdated,
                string.IsNullOrEmpty(release) ? null : MavenVersion.Parse(release)
            );
        }

        /// <summary>
        /// Merges two lists of the same artifact: all versions, the later update time and the higher release.
        /// </summary>
        public static MavenArtifactVersions Union(MavenArtifactVersions? a, MavenArtifactVersions b)
        {
            if (a == null)
                return b;

            return new MavenArtifactVersions(
                a.GroupId,
                a.ArtifactId,
                a.Versions.Concat(b.Versions),
                a.LastUpdated == null || b.LastUpdated > a.LastUpdated ? b.LastUpdated : a.LastUpdated,
                a.Release == null || b.Release > a.Release ? b.Release : a.Release
            );
        }

        /// <summary>
        /// Writes the list as artifact-level maven-metadata.xml.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement("metadata");
            writer.WriteElementString("groupId", this.GroupId);
            writer.WriteElementString("artifactId", this.ArtifactId);

            writer.WriteStartElement("versioning");
            if (this.Latest != null)
                writer.WriteElementString("latest", this.Latest.OriginalString);
            if (this.Release != null)
                writer.WriteElementString("release", this.Release.OriginalString);

            writer.WriteStartElement("versions");
            foreach (var v in this.Versions.Order())
                writer.WriteElementString("version", v.OriginalString);
            writer.WriteEndElement(); // versions

            if (this.LastUpdated != null)
                writer.WriteElementString("lastUpdated", this.LastUpdated.Value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            writer.WriteEndElement(); // versioning

            writer.WriteEndElement(); // metadata
        }
    }
}
