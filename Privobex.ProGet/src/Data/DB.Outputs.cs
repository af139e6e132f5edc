#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Holders for procedures that return several result sets; each list is one set, named after
    /// its row type.
    /// </summary>
    public static class Outputs
    {
        /// <summary>
        /// Each list starts empty, so an instance with no rows for a set reads as an empty list
        /// rather than null. Deconstruct yields keys first, then tasks.
        /// </summary>
        public sealed class ApiKeys_GetApiKeys
        {
            public List<Tables.ApiKeys> ApiKeys { get; set; } = [];
            public List<Tables.ApiKeyTasks> ApiKeyTasks { get; set; } = [];

            public void Deconstruct(out List<Tables.ApiKeys> apiKeys, out List<Tables.ApiKeyTasks> apiKeyTasks) => (apiKeys, apiKeyTasks) = (this.ApiKeys, this.ApiKeyTasks);
        }

        /// <summary>
        /// Both lists default to empty. There is no Deconstruct, so callers read the properties by
        /// name.
        /// </summary>
        public sealed class Dashboards_GetDashboardInfo
        {
            public List<Tables.DashboardFeeds> DashboardFeeds { get; set; } = [];
            public List<Tables.DashboardPackages_Latest> DashboardPackages_Latest { get; set; } = [];
        }

        /// <summary>
        /// Six result sets, each defaulting to an empty list.
        /// </summary>
        public sealed class Policies_GetAllPolicyData
        {
            public List<Tables.Policies> Policies { get; set; } = [];
            public List<Tables.PolicyAssessmentTypeRules26> PolicyAssessmentTypeRules26 { get; set; } = [];
            public List<Tables.PolicyLicenseRules> PolicyLicenseRules { get; set; } = [];
            public List<Tables.PolicyExceptions> PolicyExceptions { get; set; } = [];
            public List<Tables.FeedPolicies> FeedPolicies { get; set; } = [];
            public List<Tables.ProjectPolicies> ProjectPolicies { get; set; } = [];
        }

        /// <summary>
        /// Every license with its SPDX ids, URLs, files and assigned package names and versions.
        /// </summary>
        public sealed class Licenses_GetAllLicenseData
        {
            public List<Tables.Licenses> Licenses { get; set; } = [];
            public List<Tables.LicenseSpdxIds> LicenseSpdxIds { get; set; } = [];
            public List<Tables.LicenseUrls> LicenseUrls { get; set; } = [];
            public List<Tables.LicenseFiles> LicenseFiles { get; set; } = [];
            public List<Tables.LicensePackageNameIds_Extended> LicensePackageNameIds_Extended { get; set; } = [];
            public List<Tables.LicensePackageVersionIds_Extended> LicensePackageVersionIds_Extended { get; set; } = [];
        }

        /// <summary>
        /// Licenses_Extended and LicenseUrls are separate lists, and nothing in this class pairs a
        /// URL with its license.
        /// </summary>
        public sealed class Licenses_GetLicenses
        {
            public List<Tables.Licenses_Extended> Licenses_Extended { get; set; } = [];
            public List<Tables.LicenseUrls> LicenseUrls { get; set; } = [];
        }

        /// <summary>
        /// A feed's Docker content for replication: repositories, images, tags and blobs, in that order.
        /// </summary>
        public sealed class DockerImages_GetFeedSyncData
        {
            public List<Tables.DockerRepositories> DockerRepositories { get; set; } = [];
            public List<Tables.DockerImages> DockerImages { get; set; } = [];
            public List<Tables.DockerRepositoryTags> DockerRepositoryTags { get; set; } = [];
            public List<Tables.DockerBlobs> DockerBlobs { get; set; } = [];

            /// <summary>
            /// The out order matches the property order, so a deconstruction such as var (r, i, t,
            /// b) gets repositories, images, tags, blobs. Reorder both together or the positions
            /// shift.
            /// </summary>
            public void Deconstruct(out List<Tables.DockerRepositories> repositories, out List<Tables.DockerImages> images, out List<Tables.DockerRepositoryTags> tags, out List<Tables.DockerBlobs> blobs)
                => (repositories, images, tags, blobs) = (this.DockerRepositories, this.DockerImages, this.DockerRepositoryTags, this.DockerBlobs);
        }

        /// <summary>
        /// A feed's packages from the pre-2023 npm tables, for the legacy import.
        /// </summary>
        public sealed class Legacy_GetNpmPackages
        {
            public List<Tables.NpmPackages> NpmPackages { get; set; } = [];
            public List<Tables.NpmPackageVersions> NpmPackageVersions { get; set; } = [];
            public List<Tables.NpmPackageTags> NpmPackageTags { get; set; } = [];
        }

        public sealed class Legacy_GetNuGetPackages
        {
            public List<Tables.NuGetPackagesV2> NuGetPackagesV2 { get; set; } = [];
            public List<Tables.NuGetPackageVersionsV2> NuGetPackageVersionsV2 { get; set; } = [];
            public List<Tables.NuGetPackageSymbolsV2> NuGetPackageSymbolsV2 { get; set; } = [];
        }

        public sealed class Legacy_GetRpmPackages
        {
            public List<Tables.RpmPackages> RpmPackages { get; set; } = [];
            public List<Tables.RpmPackageVersions> RpmPackageVersions { get; set; } = [];
        }

        public sealed class Legacy_GetUniversalPackages
        {
            public List<Tables.ProGetPackages> ProGetPackages { get; set; } = [];
            public List<Tables.ProGetPackageVersions> ProGetPackageVersions { get; set; } = [];
        }

        /// <summary>
        /// ProjectBuilds_Extended is the build's single row.
        /// </summary>
        public sealed class Projects_GetBuildInfo
        {
            /// <summary>
            /// This row is required, unlike the lists that default to empty. Every object
            /// initializer must set it, and with nullable enabled it is not expected to be null.
            /// </summary>
            public required Tables.ProjectBuilds_Extended ProjectBuilds_Extended { get; set; }
            public List<Tables.ProjectBuildPackages_Extended> ProjectBuildPackages_Extended { get; set; } = [];
            public List<Tables.ProjectBuildPackages_Feeds> ProjectBuildPackages_Feeds { get; set; } = [];
            public List<Tables.ProjectIssues_Extended> ProjectIssues_Extended { get; set; } = [];
            public List<Tables.ProjectBuildComments> ProjectBuildComments { get; set; } = [];
            public List<Tables.PackageLicenses_Extended> PackageLicenses_Extended { get; set; } = [];
        }

        public sealed class Projects_GetProjectInfo
        {
            /// <summary>
            /// Nullable, because a project lookup may find no row. The lists still default to
            /// empty.
            /// </summary>
            public Tables.Projects? Projects { get; set; }
            public List<Tables.ProjectFeeds> ProjectFeeds { get; set; } = [];
            public List<Tables.ProjectPolicies> ProjectPolicies { get; set; } = [];

            /// <summary>
            /// The deconstructed project can be null and must be checked before use.
            /// </summary>
            public void Deconstruct(out Tables.Projects? project, out List<Tables.ProjectFeeds> feeds, out List<Tables.ProjectPolicies> policies) => (project, feeds, policies) = (this.Projects, this.ProjectFeeds, this.ProjectPolicies);
        }

        public sealed class DockerImages_GetPotentialBaseImages
        {
            /// <summary>
            /// Deconstruct returns base images first, then tags.
            /// </summary>
            public List<Tables.DockerImages_PotentialBaseImages> DockerImages_PotentialBaseImages { get; set; } = [];
            public List<Tables.DockerRepositoryTags_Extended> DockerRepositoryTags_Extended { get; set; } = [];

            public void Deconstruct(out List<Tables.DockerImages_PotentialBaseImages> baseImages, out List<Tables.DockerRepositoryTags_Extended> tags) => (baseImages, tags) = (this.DockerImages_PotentialBaseImages, this.DockerRepositoryTags_Extended);
        }
    }
}
