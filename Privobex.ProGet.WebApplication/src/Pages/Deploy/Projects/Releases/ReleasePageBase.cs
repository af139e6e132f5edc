/*
 * Extends project pages with lazy access to one release, loaded by a stored-procedure call keyed
 * on the ProjectId and ReleaseNumber query-string arguments when a release property is first read.
 * Project data is loaded separately by the base class, so a page reading both runs two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    internal abstract class ReleasePageBase : ProjectPageBase
    {
        private Lazy<Data.StoredProcedures.Releases_GetRelease.Releases_GetRelease_Output> releaseInfo;

        protected ReleasePageBase()
        {
            // Both arguments are read when the value is first requested, after query-string
            // binding, not at construction.
            this.releaseInfo = new Lazy<Data.StoredProcedures.Releases_GetRelease.Releases_GetRelease_Output>(() => Data.StoredProcs.Releases_GetRelease(this.ProjectId, this.ReleaseNumber).Execute());
        }

        [QueryStringArgument]
        public string ReleaseNumber { get; set; }

        public Releases_Extended Release
        {
            // First() throws if no release row came back, for example for a release number the
            // project does not have.
            get { return this.releaseInfo.Value.Releases_Extended.First(); }
        }
        public IEnumerable<ReleasePackages_Extended> ReleasePackages
        {
            get { return this.releaseInfo.Value.ReleasePackages_Extended; }
        }
        public IEnumerable<Variables_Extended> ReleaseVariables
        {
            get { return this.releaseInfo.Value.Variables_Extended; }
        }
        public IEnumerable<ReleasePackageTargets> ReleasePackageTargets
        {
            get { return this.releaseInfo.Value.ReleasePackageTargets; }
        }
    }
}
