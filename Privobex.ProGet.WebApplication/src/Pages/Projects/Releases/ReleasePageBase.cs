/*
 * Renders the shared frame for every release page: it loads a release by the query-string id,
 * answering 404 when none exists, and loads that release's package details. It then builds the tab
 * strip and calls the derived page's CreateChildControlsInternal with the content container. Only
 * after that hook returns does it build the banner with breadcrumbs, so derived pages can rely on
 * Release and PackageDetails being loaded and can add banner sections during the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    internal abstract class ReleasePageBase : ProGetSimplePage
    {
        /// <summary>
        /// Every tab link and both database loads are keyed on this id.
        /// </summary>
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }

        /// <summary>
        /// The banner reads this list through ToArray only after CreateChildControlsInternal
        /// returns, so sections must be added during that hook to appear.
        /// </summary>
        protected List<BannerSection> BannerSections { get; set; } = new();
        protected ProjectReleases_Extended Release { get; set; }
        protected Projects_GetReleasePackagesWithDetails PackageDetails { get; set; }

        protected override void CreateChildControls()
        {
            // A missing release becomes a 404 here, so no later step has to handle a null Release.
            this.Release = DB.Projects_GetRelease(this.ProjectReleaseId)
                ?? throw new HttpException(404, "Release not found.");

            this.Title = this.Release.Project_Name + " " + this.Release.Version_Number;
            this.PackageDetails = DB.Projects_GetReleasePackagesWithDetails(this.ProjectReleaseId);

            // BuildTabs runs before the derived hook, so a GetMultiButtonLinks override cannot
            // depend on state that the hook sets.
            var content = new ContentContainer(this.BuildTabs());
            this.CreateChildControlsInternal(content);

            // The breadcrumbs lead to the project list and then to this release's project.
            this.MainContent.Add(
                new ProGetBanner(
                    title: this.Title,
                    description: new MarkdownTextElement(this.Release.Project_Description ?? string.Empty),
                    this.BannerSections.ToArray()
                )
                {
                    { "Projects", ListProjectsPage.BuildUrl() },
                    { this.Release.Project_Name, ListProjectReleasesPage.BuildUrl(this.Release.Project_Id, default) }
                },
                content
            );
        }

        protected abstract void CreateChildControlsInternal(ContentContainer content);

        protected Element BuildTabs()
        {
            // A tab is marked active by a type check on the current page, so each concrete page
            // type lights only its own tab.
            var tabs = new SolidTabs(
                new Tab(new A(ViewReleasePage.BuildUrl(this.ProjectReleaseId), "Overview"), this is ViewReleasePage),
                new Tab(new A(ViewReleaseIssuesPage.BuildUrl(this.ProjectReleaseId), "Issues"), this is ViewReleaseIssuesPage),
                new Tab(new A(ViewReleasePackagesPage.BuildUrl(this.ProjectReleaseId), "Packages"), this is ViewReleasePackagesPage),
                new Tab(new A(ViewReleaseVulnerabilitiesPage.BuildUrl(this.ProjectReleaseId), "Vulnerabilities"), this is ViewReleaseVulnerabilitiesPage),
                new Tab(new A(ViewReleaseSbomsPage.BuildUrl(this.ProjectReleaseId), "Imported SBOMs"), this is ViewReleaseSbomsPage)
            );

            var links = this.GetMultiButtonLinks();
            // The tabs are wrapped in a button container only when an override supplies links; the
            // default empty list yields the bare tabs.
            if (links.Count() > 0)
            {
                return new TabsAndButtonContainer(
                    tabs,
                    new ActionButtonContainer(new MultiButtonLink(links))
                );
            }
            else
            {
                return tabs;
            }
        }

        protected virtual IList<A> GetMultiButtonLinks()
        {
            return new List<A>();
        }
    }
}
