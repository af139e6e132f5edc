namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// One artifact entry of a Nexus-format Maven repository index (nexus-maven-repository-index.gz).
    /// </summary>
    public sealed class MavenIndexDocument
    {
        public MavenIndexDocument(string? uinfo, string? name, string? description, string? hash, DateTime lastModified, long size, string? packaging, string? license)
        {
            this.UInfo = uinfo;
            this.Name = name;
            this.Description = description;
            this.Hash = hash;
            this.LastModified = lastModified;
            this.Size = size;
            this.Packaging = packaging;
            this.License = license;
        }

        /// <summary>
        /// The "u" field: group|artifact|version|classifier|extension, with "NA" for no classifier.
        /// </summary>
        public string? UInfo { get; }
        public string? Name { get; }
        public string? Description { get; }
        /// <summary>
        /// The SHA1 of the artifact file as lowercase hex.
        /// </summary>
        public string? Hash { get; }
        /// <summary>
        /// UTC time of the artifact file; default when the index does not give one.
        /// </summary>
        public DateTime LastModified { get; }
        /// <summary>
        /// Size in bytes, or -1 when unknown.
        /// </summary>
        public long Size { get; }
        public string? Packaging { get; }
        public string? License { get; }
        /// <summary>
        /// Only artifact documents carry a "u" field; the descriptor, group lists and deletion
        /// markers in an index do not.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(this.UInfo);

        /// <summary>
        /// Splits <see cref="UInfo"/> into its coordinates; the classifier is null when the index
        /// gives "NA". Returns false when group, artifact or version is missing.
        /// </summary>
        public bool TryParseCoordinates(out string groupId, out string artifactId, out string version, out string? classifier)
        {
            var parts = (this.UInfo ?? string.Empty).Split('|');
            groupId = parts[0];
            artifactId = parts.Length > 1 ? parts[1] : string.Empty;
            version = parts.Length > 2 ? parts[2] : string.Empty;
            classifier = parts.Length > 3 && parts[3] != "NA" ? parts[3] : null;
            return groupId.Length > 0 && artifactId.Length > 0 && version.Length > 0;
        }
    }
}
