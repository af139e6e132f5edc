/*
 * Shared base for build pages: it binds ProjectBuildId and loads that build lazily, which also
 * supplies the feed-group scope.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

internal abstract class ProjectBuildPageBase : ProGetSimplePage, IScopedByFeedGroup
{
    [QueryStringArgument]
    public int ProjectBuildId { get; set; }

    protected Lazy<ProjectBuilds_Extended> Build { get; }

    int? IScopedByFeedGroup.FeedGroupId => Build.Value?.FeedGroup_Id;

    public ProjectBuildPageBase()
    {
        // The query runs on first access of Build.Value, after query-string binding has set
        // ProjectBuildId, rather than in the constructor while the id is still zero.
        this.Build = new(() => DB.Projects_GetBuild(this.ProjectBuildId));
    }
}
