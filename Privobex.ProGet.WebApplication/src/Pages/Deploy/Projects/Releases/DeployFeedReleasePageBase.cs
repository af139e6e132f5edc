/*
 * Serves as a base for release pages and loads one release's data through a single
 * Releases_GetRelease call keyed by ProjectId and ReleaseNumber. The call runs the first time any
 * of the four properties is read. All four properties read the same cached result, so the
 * procedure runs at most once per page instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    internal abstract class DeployFeedReleasePageBase : DeployFeedProjectPageBase
    {
        private Lazy<Data.StoredProcedures.Releases_GetRelease.Releases_GetRelease_Output> getRelease;

        protected DeployFeedReleasePageBase()
        {
            // Lazy delays the call until first use, after the URL arguments have been assigned;
            // running it in the constructor would query with ProjectId and ReleaseNumber not yet
            // set.
            this.getRelease = new Lazy<Data.StoredProcedures.Releases_GetRelease.Releases_GetRelease_Output>(
                () => StoredProcs.Releases_GetRelease(this.ProjectId, this.ReleaseNumber).Execute()
            );
        }

        [DeployFeedUrlArgument(2)]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// First() throws when the release does not exist, while the three collection properties
        /// simply come back empty.
        /// </summary>
        public Releases_Extended Release => this.getRelease.Value.Releases_Extended.First();
        public IEnumerable<ReleasePackages_Extended> ReleasePackages => this.getRelease.Value.ReleasePackages_Extended;
        public override IEnumerable<ProjectPackages_Extended> ProjectPackages => this.getRelease.Value.ProjectPackages_Extended;
        public IEnumerable<Variables_Extended> ReleaseVariables => this.getRelease.Value.Variables_Extended;
    }
}
