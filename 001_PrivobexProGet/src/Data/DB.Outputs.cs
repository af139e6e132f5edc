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
        public sealed class ApiKeys_GetApiKeys
        {
            public List<Tables.ApiKeys> ApiKeys { get; set; } = [];
            public List<Tables.ApiKeyTasks> ApiKeyTasks { get; set; } = [];
        }

        public sealed class Dashboards_GetDashboardInfo
        {
            public List<Tables.DashboardFeeds> DashboardFeeds { get; set; } = [];
            public List<Tables.DashboardPackages_Latest> DashboardPackages_Latest { get; set; } = [];
        }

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
        /// ProjectBuilds_Extended is the build's single row.
        /// </summary>
        public sealed class Projects_GetBuildInfo
        {
            public required Tables.ProjectBuilds_Extended ProjectBuilds_Extended { get; set; }
            public List<Tables.ProjectBuildPackages_Extended> ProjectBuildPackages_Extended { get; set; } = [];
            public List<Tables.ProjectBuildPackages_Feeds> ProjectBuildPackages_Feeds { get; set; } = [];
            public List<Tables.ProjectIssues_Extended> ProjectIssues_Extended { get; set; } = [];
            public List<Tables.ProjectBuildComments> ProjectBuildComments { get; set; } = [];
            public List<Tables.PackageLicenses_Extended> PackageLicenses_Extended { get; set; } = [];
        }
    }
}
