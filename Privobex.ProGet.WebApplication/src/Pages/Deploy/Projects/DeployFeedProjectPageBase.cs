/*
 * Supplies feed-scoped deployment pages with one project's record, its packages and its variables,
 * all taken from a single Projects_GetProject call. The call is deferred through a Lazy, so it
 * runs once per page instance, on the first read of any of the four project properties. FeedName
 * and ProjectName are read at that moment, so both must be bound before then.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects
{
    internal abstract class DeployFeedProjectPageBase : DeployFeedPageBase, IScopedByProject, IScopedByFeed
    {
        /// <summary>
        /// Holds the one deferred Projects_GetProject result that all four project properties read
        /// from.
        /// </summary>
        private Lazy<Data.StoredProcedures.Projects_GetProject.Projects_GetProject_Output> getProject;

        protected DeployFeedProjectPageBase()
        {
            this.getProject = new Lazy<Data.StoredProcedures.Projects_GetProject.Projects_GetProject_Output>(
                () => StoredProcs.Projects_GetProject(null, this.FeedName, this.ProjectName).Execute()
            );
        }

        [DeployFeedUrlArgument(FeedUrlPageArgumentOptions.ProjectName)]
        public string ProjectName
        {
            get;
            set;
        }

        public int ProjectId
        {
            get { return this.Project.Project_Id; }
        }

        /// <summary>
        /// Reads the first row of the result; First throws if the feed and name match no project.
        /// </summary>
        public Projects_Extended Project
        {
            get { return this.getProject.Value.Projects_Extended.First(); }
        }

        public virtual IEnumerable<ProjectPackages_Extended> ProjectPackages
        {
            get { return this.getProject.Value.ProjectPackages_Extended; }
        }
        
        public IEnumerable<Variables_Extended> ProjectVariables
        {
            get { return this.getProject.Value.Variables_Extended; }
        }
        
        /// <summary>
        /// Exposes the same id through the interface as a nullable int, so it is never null here.
        /// </summary>
        int? IScopedByProject.ProjectId { get { return this.ProjectId; } }
    }
}
