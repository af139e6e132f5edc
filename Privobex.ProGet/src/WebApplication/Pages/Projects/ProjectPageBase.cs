using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects;

/// <summary>
/// Extends <see cref="ProGetSimplePage"/>.
/// </summary>
internal abstract class ProjectPageBase : ProGetSimplePage, IScopedByFeedGroup
{
    /// <summary>
    /// Abstract <see cref="System.Nullable{System.Int32}"/> accessor for deriving classes to implement. 
    /// </summary>
    public abstract int? ProjectId { get; set; }

    /// <summary>
    /// Gets a <see cref="Lazy{T}"/> object for the project found via the <see cref="ProjectPageBase.ProjectId"/>.
    /// </summary>
    protected Lazy<Privobex.ProGet.Data.Tables.Projects?> Project { get; }
    /// <summary>
    /// Yields null when the project is not found, so access is then not scoped to any feed group.
    /// </summary>
    int? IScopedByFeedGroup.FeedGroupId => this.Project.Value?.FeedGroup_Id;
    public ProjectPageBase()
    {
        // Looked up at most once per page instance, on first use, so ProjectId must already be
        // bound from the request by then.
        this.Project = new Lazy<Privobex.ProGet.Data.Tables.Projects?>(() => DB.Projects_GetProject(this.ProjectId));
    }
}
