/*
 * Gives project-scoped deployment pages lazy access to one project's data, loaded by a single
 * stored-procedure call keyed on the ProjectId query-string argument. The call runs on the first
 * read of any project property and its result is reused for the rest of the page instance, so
 * ProjectId must be bound before then. The feed and project scope interfaces are answered from the
 * same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects
{
    internal abstract class ProjectPageBase : ProGetPageBase, IScopedByProject, IScopedByFeed
    {
        private Lazy<Data.StoredProcedures.Projects_GetProject.Projects_GetProject_Output> projectInfo;

        protected ProjectPageBase()
        {
            // The lambda reads this.ProjectId when the value is first requested, not here in the
            // constructor, so it sees the query-string value bound after construction.
            this.projectInfo = new Lazy<Data.StoredProcedures.Projects_GetProject.Projects_GetProject_Output>(() => StoredProcs.Projects_GetProject(this.ProjectId, null, null).Execute());
        }

        [QueryStringArgument]
        public int ProjectId { get; set; }

        public Projects_Extended Project
        {
            // First() throws if the procedure returned no project row, for example for an unknown
            // ProjectId.
            get { return this.projectInfo.Value.Projects_Extended.First(); }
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

        /// <summary>
        /// Reading FeedId through the interface triggers the project load if nothing has yet.
        /// </summary>
        int? IScopedByFeed.FeedId
        {
            get { return this.Project.Feed_Id; }
        }
        int? IScopedByProject.ProjectId
        {
            get { return this.ProjectId; }
        }


    }
}
