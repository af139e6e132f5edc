/*
 * Shared base for pages that show one build, identified by the BuildId query argument. The build
 * info and its project are each loaded lazily, at most once. The project lookup is chained off the
 * build's Project_Id, and both lookups read BuildId at first access rather than at construction.
 * CreateChildControls returns a 404 when the build or project is missing, then sets the title and
 * builds the tab strip. It lets the subclass fill the content through CreateChildControlsInternal
 * and finally wraps everything in a banner with breadcrumb links.
 */
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using static Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

internal abstract class BuildPageBase : ProGetSimplePage, IScopedByFeedGroup
{
    private Lazy<Privobex.ProGet.Data.Tables.Projects?> ProjectInternal { get; set; }
    private Lazy<Projects_GetBuildInfo?> BuildInfoInternal { get; set; }

    public BuildPageBase()
    {
        this.BuildInfoInternal = new Lazy<Projects_GetBuildInfo?>(() => DB.Projects_GetBuildInfo(this.BuildId));
        // Reading this value forces the build info lookup first; when the build info or its
        // ProjectBuilds_Extended is null, null is passed as the project id.
        this.ProjectInternal = new Lazy<Privobex.ProGet.Data.Tables.Projects?>(() => DB.Projects_GetProject(this.BuildInfoInternal.Value?.ProjectBuilds_Extended?.Project_Id));
    }

    [QueryStringArgument]
    public int BuildId { get; set; }

    protected static string BuildUrl<TPage>(BuildPageBase input)
        where TPage : BuildPageBase, new()
    {
        return HttpArgumentProvider.BuildUrl<TPage>(Arg("BuildId", input.BuildId));
    }

    /// <summary>
    /// The null-forgiving operator holds only after CreateChildControls has passed its 404 checks;
    /// reading this earlier can yield null.
    /// </summary>
    protected Privobex.ProGet.Data.Tables.Projects Project { [return: System.Diagnostics.CodeAnalysis.NotNull] get => this.ProjectInternal.Value!; }
    protected Projects_GetBuildInfo BuildInfo { [return: System.Diagnostics.CodeAnalysis.NotNull] get => this.BuildInfoInternal.Value!; }
    /// <summary>
    /// Null when the project cannot be found, so the page then has no feed-group scope.
    /// </summary>
    int? IScopedByFeedGroup.FeedGroupId => this.ProjectInternal.Value?.FeedGroup_Id;
    protected List<BannerSection> BannerSections { get; set; } = [];
    protected override void CreateChildControls()
    {
        // The type pattern rejects both a null build info and a null ProjectBuilds_Extended with
        // the same 404.
        if (this.BuildInfoInternal.Value?.ProjectBuilds_Extended is not ProjectBuilds_Extended)
            throw new HttpException(404, $"Build (ID={this.BuildId}) not found.");
        if (this.ProjectInternal.Value is null)
            throw new HttpException(404, "Project not found.");

        // Example: project "Web" with build number "12" gives the title "Web (Build 12)".
        this.Title = this.Project.Project_Name + " (Build " + this.BuildInfo.ProjectBuilds_Extended.Build_Number + ")";

        // Content is filled before the banner is built so the subclass can add BannerSections in
        // CreateChildControlsInternal; the spread below copies the list at that point, so sections
        // added later are not shown.
        var content = new ContentContainer(this.BuildTabs());
        this.CreateChildControlsInternal(content);

        this.MainContent.Add(
            new ProGetBanner(this.Title, new MarkdownTextElement(this.Project.Project_Description ?? string.Empty), [.. this.BannerSections]) 
            { 
                { "Projects", ListProjectsPage.BuildUrl(null) },
                { this.Project.Project_Name, ProjectOverviewPage.BuildUrl(this.Project.Project_Id) },
                { "Builds", ListBuildsPage.BuildUrl(this.Project.Project_Id) }
            },
            content
        );
    }
    protected SimplePageControl BuildTabs()
    {
        // Each tab is marked current when this page is of that tab's type, and every tab URL
        // carries this page's BuildId.
        var tabs = new HollowTabs(
            new Tab("Build Overview", BuildOverviewPage.BuildUrl(this), this is BuildOverviewPage),
            new Tab("Packages", ListBuildPackagesPage.BuildUrl(this), this is ListBuildPackagesPage),
            new Tab("Vulnerabilities", ListBuildVulnerabilitiesPage.BuildUrl(this), this is ListBuildVulnerabilitiesPage),
            new Tab("Issues", ListBuildIssuesPage.BuildUrl(this), this is ListBuildIssuesPage)
        );
        // ToList evaluates the virtual sequence once; with no links the plain tab strip is
        // returned without a button container.
        var links = GetMultiButtonLinks().ToList();
        if (links.Count is 0)
            return tabs;
        return new TabsAndButtonContainer(tabs, new ActionButtonContainer(new MultiButtonLink(links)));
    }
    protected virtual IEnumerable<A> GetMultiButtonLinks() => [];
    protected abstract void CreateChildControlsInternal(ContentContainer content);
}
