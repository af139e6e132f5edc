/*
 * Serves as the base for project pages that are identified by a ProjectId query-string argument.
 * One lazily run stored procedure call supplies the project row, its packages, variables and
 * package targets, so the database is queried at most once per page instance. The lookup reads
 * ProjectId only when one of these properties is first used, so ProjectId must already be bound
 * from the query string by then. Feed scoping is taken from the project's own feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Projects_GetProject = Privobex.ProGet.Data.StoredProcedures.Projects_GetProject;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    internal abstract class ProjectPageBase : ProGetPageBase, IScopedByProject, IScopedByFeed
    {
        /// <summary>
        /// This single Lazy instance is shared by every data property, so all of them read the same
        /// one result.
        /// </summary>
        private Lazy<Projects_GetProject.Projects_GetProject_Output> projectInfo;

        protected ProjectPageBase()
        {
            // The lambda reads ProjectId when it first runs, not at construction time, when the
            // property is still 0.
            this.projectInfo = new Lazy<Projects_GetProject.Projects_GetProject_Output>(() => StoredProcs.Projects_GetProject(ProjectId, null, null).Execute());
        }

        [QueryStringArgument]
        public int ProjectId { get; set; }

        public Projects_Extended Project
        {
            // First throws if the procedure returns no project row for ProjectId.
            get { return this.projectInfo.Value.Projects_Extended.First(); }
        }
        int? IScopedByFeed.FeedId
        {
            // Reading the feed scope triggers the project lookup and returns whatever feed id the
            // project row holds, which may be null.
            get { return this.Project.Feed_Id; }
        }
        int? IScopedByProject.ProjectId
        {
            get { return this.ProjectId; }
        }
        public IEnumerable<ProjectPackages_Extended> ProjectPackages
        {
            get { return this.projectInfo.Value.ProjectPackages_Extended; }
        }
        public IEnumerable<Variables_Extended> ProjectVariables
        {
            get { return this.projectInfo.Value.Variables_Extended; }
        }
        public IEnumerable<ProjectPackageTargets> ProjectPackageTargets
        {
            get { return this.projectInfo.Value.ProjectPackageTargets; }
        }
    }
}
