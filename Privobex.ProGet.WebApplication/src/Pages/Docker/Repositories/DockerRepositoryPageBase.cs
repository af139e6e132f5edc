/*
 * Base for repository pages. The handler sets FeedId and RepositoryName, and then child-control
 * creation reloads the feed and the repository, failing with an error if either is missing. A
 * cached or remote repository is redirected to the overview page unless the subclass opts in.
 * Otherwise the subclass's AddContentControlsAsync output is wrapped under a repository header and
 * a banner.
 */
using System.Net;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

internal abstract class DockerRepositoryPageBase : ProGetSimplePage, IScopedByFeed
{
    public FeedId FeedId { get; set; }

    public string RepositoryName { get; set; }

    protected DockerFeed Feed { get; private set; }
    protected DockerRepositories_Extended Repository { get; private set; }
    /// <summary>
    /// Subclasses override these to render cached or remote repositories; with both false, such
    /// repositories redirect to the overview page.
    /// </summary>
    protected virtual bool SupportsRemoteRepositories => false;
    protected virtual bool SupportsCachedRepositories => false;

    protected abstract RepositoryHeader.RepositoryTabs RepositoryTab { get; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Example: feed "main", repository "library/nginx" and page suffix "tags" give
    /// "/containers/repositories/main/library/nginx/tags". The repository name keeps its slashes,
    /// so the handler's suffix match sees the same path. A page without the attribute gets the bare
    /// repository URL.
    /// </summary>
    protected static string BuildRepositoryUrl<TPage>(FeedId feedId, string repositoryName)
        where TPage : DockerRepositoryPageBase, new()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("/containers/repositories/");
        sb.Append(Uri.EscapeDataString(feedId.Name));
        sb.Append('/');
        sb.Append(Uri.EscapeUriString(repositoryName));
        var relativeUrl = System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<DockerPageUrlAttribute>(typeof(TPage))?
            .RelativeUrl;
        if (!string.IsNullOrEmpty(relativeUrl))
        {
            sb.Append('/');
            sb.Append(relativeUrl);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sealed, so every subclass goes through the lookups and redirect checks; content comes only
    /// from AddContentControlsAsync.
    /// </summary>
    protected sealed override async Task CreateChildControlsAsync()
    {
        this.Feed = DockerFeed.GetDockerFeed(this.FeedId.Id);
        if (this.Feed == null)
            throw new WebException($"\"{this.FeedId.Name}\" registry was not found.");

        this.Repository = await this.Feed.GetRepositoryAsync(this.RepositoryName);
        if (this.Repository == null)
            throw new WebException($"Repository \"{this.RepositoryName}\" was not found in the \"{this.FeedId.Name}\" registry.");

        this.Title = this.RepositoryName + " Repository";

        // A cached repository is shown if either flag is set, and a null indicator counts as not
        // cached. Among the others, only remote ones need SupportsRemoteRepositories, and local
        // ones are always rendered.
        if (this.Repository.Cached_Indicator == true)
        {
            if (!this.SupportsCachedRepositories && !this.SupportsRemoteRepositories)
            {
                this.Context.Response.Redirect(RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName));
                // Returning here stops the page from building any content after the redirect.
                return;
            }
        }
        else
        {
            if (this.Repository.IsRemote && !this.SupportsRemoteRepositories)
            {
                this.Context.Response.Redirect(RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName));
                return;
            }
        }

        var content = new ContentContainer(
            new RepositoryHeader(this.Repository, this.RepositoryTab)
        );

        await this.AddContentControlsAsync(content);

        AhControls.Add(this.MainContent,
            new ProGetBanner(this.FeedId, this.RepositoryName ?? "", [])
            {
                { this.RepositoryName, RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName) }
            },
            content
        );
    }

    protected abstract Task AddContentControlsAsync(ContentContainer content);
}
