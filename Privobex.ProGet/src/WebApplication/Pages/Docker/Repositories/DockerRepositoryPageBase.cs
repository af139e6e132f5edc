/*
 * Base for repository pages reached through the repository routing. The router sets FeedId and
 * RepositoryName, and the sealed control-building step loads the feed and repository from them. It
 * redirects to the overview page when the page does not support the repository's kind, and
 * otherwise wraps the subclass content under a repository header and banner. BuildRepositoryUrl
 * produces the matching link for a given page type.
 */
using System.Reflection;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

#nullable enable

internal abstract class DockerRepositoryPageBase : ProGetSimplePage, IScopedByFeed
{
    protected abstract RepositoryHeader.RepositoryTabs RepositoryTab { get; }
    protected abstract Task AddContentControlsAsync(ContentContainer content);

    public FeedId FeedId { get; set; }
    public string? RepositoryName { get; set; }

    protected DockerFeed Feed { get; private set; } = null!;
    protected DockerRepositories_Extended Repository { get; private set; } = null!;
    protected virtual bool SupportsRemoteRepositories => false;
    protected virtual bool SupportsCachedRepositories => false;

    /// <summary>
    /// Exposes the feed for feed-scoped checks, with FeedId converted implicitly to its nullable
    /// int form.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected static string BuildRepositoryUrl<TPage>(FeedId feedId, string repositoryName)
        where TPage : DockerRepositoryPageBase, new()
    {
        var url = new System.Text.StringBuilder();
        url.Append("/containers/repositories/");
        // The feed name is fully escaped so it stays one segment, while the repository name keeps
        // its slashes, which the router rejoins as the part before the page suffix.
        url.Append(Uri.EscapeDataString(feedId.Name));
        url.Append('/');
        url.Append(Uri.EscapeUriString(repositoryName));

        var attr = typeof(TPage).GetCustomAttribute<DockerPageUrlAttribute>();
        if (!string.IsNullOrEmpty(attr?.RelativeUrl))
        {
            url.Append('/');
            url.Append(attr?.RelativeUrl);
        }

        return url.ToString();
    }

    protected sealed override async Task CreateChildControlsAsync()
    {
        this.Feed = DockerFeed.GetDockerFeed(this.FeedId.Id) ?? throw new System.Net.WebException($"\"{this.FeedId.Name}\" registry was not found.");

        this.Repository = await this.Feed.GetRepositoryAsync(this.RepositoryName!) ?? throw new System.Net.WebException($"Repository \"{this.RepositoryName}\" was not found in the \"{this.FeedId.Name}\" registry.");
        this.Title = this.RepositoryName + " Repository";

        // A cached repository stays on this page if either cached or remote repositories are
        // supported; a non-cached remote one needs remote support; any other repository always
        // stays.
        if (Repository.Cached_Indicator == true)
        {
            if (!this.SupportsCachedRepositories && !this.SupportsRemoteRepositories)
            {
                // Returning right after the redirect leaves the page without content controls.
                this.Context.Response.Redirect(RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName!));
                return;
            }
        }
        else if (Repository.IsRemote && !this.SupportsRemoteRepositories)
        {
            this.Context.Response.Redirect(RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName!));
            return;
        }

        // Subclass controls are added into the header container before the container goes into the
        // main content beside the banner.
        var content = new ContentContainer(new RepositoryHeader(this.Repository, this.RepositoryTab));
        await this.AddContentControlsAsync(content);

        this.MainContent.Add(
            new ProGetBanner(this.FeedId, this.RepositoryName ?? "")
            {
                {this.RepositoryName!, RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName!)}
            },
            content
        );
    }
}
