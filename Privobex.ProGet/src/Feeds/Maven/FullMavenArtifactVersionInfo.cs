using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// One version of a Maven artifact with the files (packages) it holds, from the feed's own rows
    /// or from a connector's index.
    /// </summary>
    public sealed class FullMavenArtifactVersionInfo
    {
        private FullMavenArtifactVersionInfo(string groupId, string artifactId, string version, IReadOnlyList<PackageInfo> packages)
        {
            this.GroupId = groupId;
            this.ArtifactId = artifactId;
            this.Version = MavenVersion.Parse(version);
            this.Packages = packages;
        }
        /// <summary>
        /// A connector version: the .pom (when it was fetched) plus each file of the index entries,
        /// named "artifactId-version[-classifier]" with the packaging as its type.
        /// </summary>
        internal FullMavenArtifactVersionInfo(string groupId, string artifactId, string version, Stream? pom, IEnumerable<MavenConnector.QueryResult> documents)
            : this(groupId, artifactId, version, GetConnectorPackages(artifactId, version, pom != null, documents))
        {
        }

        public string GroupId { get; }
        public string ArtifactId { get; }
        public MavenVersion Version { get; }
        public IReadOnlyList<PackageInfo> Packages { get; }

        /// <summary>
        /// A local version from its artifact row and file rows.
        /// </summary>
        public static Task<FullMavenArtifactVersionInfo> LoadAsync(MavenArtifacts_Extended? artifactInfo, IEnumerable<MavenArtifactFiles_Extended> files)
        {
            var list = files.ToList();
            var first = list[0];
            var packages = list.Select(f => new PackageInfo(f.FileName_Text, f.File_Type, f.Updated_Date, f.File_Size, f.Cached_Indicator == true)).ToList();
            return Task.FromResult(new FullMavenArtifactVersionInfo(artifactInfo?.GroupId_Text ?? first.GroupId_Text, artifactInfo?.ArtifactId_Text ?? first.ArtifactId_Text, first.Version_Text, packages));
        }

        private static List<PackageInfo> GetConnectorPackages(string artifactId, string version, bool hasPom, IEnumerable<MavenConnector.QueryResult> documents)
        {
            var packages = new List<PackageInfo>();
            if (hasPom)
                packages.Add(new PackageInfo($"{artifactId}-{version}", ".pom", null, null, true));

            foreach (var d in documents)
            {
                var fileName = string.IsNullOrEmpty(d.Classifier) ? $"{artifactId}-{version}" : $"{artifactId}-{version}-{d.Classifier}";
                var type = "." + (string.IsNullOrEmpty(d.Packaging) ? "jar" : d.Packaging);
                if (!packages.Any(p => p.FileName == fileName && p.Type == type))
                    packages.Add(new PackageInfo(fileName, type, d.LastModified, d.Size, true));
            }

            return packages;
        }

        /// <summary>
        /// One file of the version: FileName + Type is the file's name, e.g. "foo-1.0-sources" + ".jar".
        /// </summary>
        public sealed record PackageInfo(string? FileName, string Type, DateTime? Updated, long? Size, bool FromConnector);
    }
}
