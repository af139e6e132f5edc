/*
 * Base for pages about a single build, chosen by the BuildId query-string value.
 * CreateChildControls loads the build and its project and answers 404 if either is missing. It
 * then sets the title, builds the tab strip, hands the content container to the subclass hook, and
 * wraps everything in a banner. Subclasses fill the content and BannerSections inside
 * CreateChildControlsInternal, and they may add action links by overriding GetMultiButtonLinks.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

internal abstract class BuildPageBase : ProGetSimplePage
{
    [QueryStringArgument]
    public int BuildId { get; set; }

    /// <summary>
    /// Only input.BuildId is carried into the URL, and TPage picks the target page, so the tabs
    /// link to sibling pages for the same build.
    /// </summary>
    protected static string BuildUrl<TPage>(BuildPageBase input)
        where TPage : BuildPageBase, new()
    {
        return HttpArgumentProvider.BuildUrl<TPage>(Arg(nameof(BuildId), input.BuildId));
    }

    /// <summary>
    /// Set in CreateChildControls before any subclass code runs; if read earlier it is still null,
    /// despite the NotNull annotation.
    /// </summary>
    protected Data.Tables.Projects Project { [return: NotNull] get; set; } = null!;

    protected Data.DB.Outputs.Projects_GetBuildInfo BuildInfo { [return: NotNull] get; set; } = null!;

    protected override void CreateChildControls()
    {
        this.BuildInfo = DB.Projects_GetBuildInfo(this.BuildId);

        // The build row comes back in ProjectBuilds_Extended, and when that is null the page stops
        // with a 404 naming the requested id.
        if (this.BuildInfo.ProjectBuilds_Extended == null)
        {
            throw new HttpException(404, $"Build (ID={this.BuildId}) not found.");
        }

        this.Project = DB.Projects_GetProject(this.BuildInfo.ProjectBuilds_Extended.Project_Id)
            ?? throw new HttpException(404, "Project not found.");

        this.Title = $"{this.Project.Project_Name} (Build {this.BuildInfo.ProjectBuilds_Extended.Build_Number})";

        var content = new ContentContainer(this.BuildTabs());

        // BuildTabs has already run, so GetMultiButtonLinks overrides cannot depend on state set
        // in this hook. BannerSections is copied into the banner only after this call, so sections
        // must be added inside the hook to appear.
        this.CreateChildControlsInternal(content);

        // The label and URL pairs added to the banner link to the project list, this project, and
        // the project's builds list.
        this.MainContent.Add(
            new ProGetBanner(
                this.Title,
                new MarkdownTextElement(this.Project.Project_Description ?? string.Empty),
                [.. this.BannerSections]
            )
            {
                { "Projects", ListProjectsPage.BuildUrl() },
                { this.Project.Project_Name, ProjectOverviewPage.BuildUrl(this.Project.Project_Id) },
                { "Builds", ListBuildsPage.BuildUrl(this.Project.Project_Id) }
            },
            content
        );
    }

    protected List<BannerSection> BannerSections { get; set; } = [];
    protected abstract void CreateChildControlsInternal(ContentContainer content);

    protected SimplePageControl BuildTabs()
    {
        // Each tab is marked active when this page is that tab's page type.
        var tabs = new HollowTabs(
            [
                new Tab("Build Overview", BuildOverviewPage.BuildUrl(this), this is BuildOverviewPage),
                new Tab("Packages", ListBuildPackagesPage.BuildUrl(this), this is ListBuildPackagesPage),
                new Tab("Vulnerabilities", ListBuildVulnerabilitiesPage.BuildUrl(this), this is ListBuildVulnerabilitiesPage),
                new Tab("Issues", ListBuildIssuesPage.BuildUrl(this), this is ListBuildIssuesPage)
            ]
        );

        List<A> links = [.. this.GetMultiButtonLinks()];
        // With no extra links the bare tab strip is returned; otherwise the tabs and a
        // multi-button are combined in one container.
        if (links.Count == 0)
            return tabs;

        ActionButtonContainer buttons = new(new MultiButtonLink(links));
        return new TabsAndButtonContainer(tabs, buttons);
    }

    protected virtual IEnumerable<A> GetMultiButtonLinks()
    {
        return [];
    }
}
