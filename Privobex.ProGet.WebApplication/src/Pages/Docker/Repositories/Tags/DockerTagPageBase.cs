/*
 * Base class for pages that show one tag of a Docker repository, found from FeedId, RepositoryName
 * and Tag. CreateChildControlsAsync opens the feed, loads the repository and the image, and throws
 * a WebException when any of them is missing. It redirects to the tag overview for cached or
 * remote images the subclass doesn't support, and for tags that aren't canonical. Otherwise it
 * loads the repository's tags, builds the repository header and banner, and has the subclass fill
 * in its content through AddContentControlsAsync. The feed is disposed in a finally block, so
 * subclasses may use Feed and Tags only within that call.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using System;
using System.Net;
using System.Text;
using System.Linq;
using Privobex.ProGet.Data.Tables;
using System.Reflection;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

internal abstract class DockerTagPageBase : ProGetSimplePage, IScopedByFeed
{
    public FeedId FeedId { get; set; }
    public string RepositoryName { get; set; }
    public string Tag { get; set; }
    protected DockerFeed Feed { get; private set; }
    protected DockerRepositories_Extended Repository { get; private set; }
    protected bool IsLocal { get; private set; }

    protected System.Collections.Generic.IList<DockerRepositoryTags_Extended> Tags { get; private set; }
    protected DockerImages_Extended Image { get; private set; }
    /// <summary>
    /// Passed to RepositoryHeader along with the repository and the tag.
    /// </summary>
    protected abstract RepositoryHeader.TagTabs TagTab { get; }
    /// <summary>
    /// Both flags default to false, so a subclass that doesn't override them sends cached and
    /// remote images to the tag overview.
    /// </summary>
    protected virtual bool SupportsRemoteImages => false;
    protected virtual bool SupportsCachedImages => false;

    /// <summary>
    /// Exposes the feed through the explicit int? conversion on FeedId.
    /// </summary>
    int? IScopedByFeed.FeedId => (int?)this.FeedId;

    /// <summary>
    /// For example, feed "main", repository "library/nginx" and tag "1.2" give
    /// "/containers/tags/main/library/nginx/1.2", followed by "/" and the page's
    /// DockerPageUrlAttribute.RelativeUrl when that attribute is present and not empty.
    /// </summary>
    protected static string BuildTagUrl<TPage>(FeedId feedId, string repositoryName, string tag)
        where TPage : DockerTagPageBase, new()
    {
        var imageUrl = new StringBuilder();

        imageUrl.Append("/containers/tags/");
        imageUrl.Append(Uri.EscapeDataString(feedId.Name));
        imageUrl.Append('/');
        // EscapeUriString leaves '/' unescaped, so repository names with path segments keep their
        // slashes, while the feed name and tag have '/' escaped.
        imageUrl.Append(Uri.EscapeUriString(repositoryName));
        imageUrl.Append('/');
        imageUrl.Append(Uri.EscapeDataString(tag));

        var pageUrl = typeof(TPage).GetCustomAttribute<DockerPageUrlAttribute>()?.RelativeUrl;
        if (!string.IsNullOrEmpty(pageUrl))
        {
            imageUrl.Append('/');
            imageUrl.Append(pageUrl);
        }

        return imageUrl.ToString();
    }

    protected sealed override async Task CreateChildControlsAsync()
    {
        try
        {
            // If the feed isn't found this throws before Feed is assigned, so the finally block
            // sees null.
            Feed = DockerFeed.GetDockerFeed(this.FeedId.Id)
                ?? throw new WebException($"\"{this.FeedId.Name}\" registry was not found.");

            Repository = await Feed.GetRepositoryAsync(this.RepositoryName);
            if (this.Repository == null)
                throw new WebException($"Repository \"{this.RepositoryName}\" was not found in the \"{this.FeedId.Name}\" registry.");

            this.Image = await this.Feed.GetImageAsync(this.RepositoryName, this.Tag, true, false);
            if (this.Image == null)
                throw new WebException($"Image \"{this.RepositoryName}:{this.Tag}\" was not found in the \"{this.FeedId.Name}\" registry.");

            // A cached image stays on this page if the subclass supports either cached or remote
            // images.
            if (this.Image.Cached_Indicator)
            {
                if (!this.SupportsCachedImages && !this.SupportsRemoteImages)
                {
                    this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, this.Tag));
                    return;
                }
            }
            else if (this.Image.IsRemote && !this.SupportsRemoteImages)
            {
                // A non-cached remote image needs remote support specifically.
                this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, this.Tag));
                return;
            }

            // SupportsRemoteImages is passed through to the feed when listing the tags.
            this.Tags = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, this.SupportsRemoteImages)).ToList();

            if (!string.IsNullOrEmpty(this.Image?.Canonical_Tag_Name))
            {
                // The check ignores case, so "Latest" on an image whose canonical tag is "latest"
                // does not redirect. Redirects always go to TagOverviewPage, whatever page
                // subclasses this one.
                if (!string.Equals(this.Image.Canonical_Tag_Name, this.Tag, StringComparison.OrdinalIgnoreCase))
                {
                    this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, this.Image.Canonical_Tag_Name));
                    return;
                }
            }
            else
            {
                // If DockerFeed.GetImageAsync() ran its inference algorithm, redirect to the most
                // semantically significant inferred tag that has the same manifest as this tag
                // (so the URL would point to a 1.1.3-prerelease.2.7 tag instead of an 1.1.3 tag
                // that actually has the most layers, since we're on a prerelease tag).

                if (Feed.EnableStrictVersioning &&
                    !Feed.PermittedInformationalTags.Contains(Tag, StringComparer.OrdinalIgnoreCase) &&
                    SemanticVersion2.TryParse(Tag) == null &&
                    DockerVirtualTag.TryParse(Tag, out _))
                {
                    // Among tags sharing this image's digest, keeps only those that parse as
                    // SemanticVersion2 and takes the first in that type's ascending order.
                    var mostSemanticallySignificantTag = this.Tags
                        .Where(t => t.Image_Digest == this.Image.Image_Digest)
                        .Select(t => SemanticVersion2.TryParse(t.Tag_Name))
                        .Where(t => t != null)
                        .OrderBy(t => t)
                        .FirstOrDefault();

                    // When no such tag exists, the page renders for the tag that was requested.
                    if (mostSemanticallySignificantTag != null)
                    {
                        this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, mostSemanticallySignificantTag.ToString()));
                        return;
                    }
                }
            }

            // A tag record built from the image alone, for the header; the feed and repository
            // name fields are left null.
            var tag = new DockerRepositoryTags_Extended
            {
                Tag_Name = this.Tag,
                DockerImage_Id = this.Image.DockerImage_Id,
                Cached_Indicator = this.Image.Cached_Indicator,
                Image_Digest = this.Image.Image_Digest,
                Feed_Name = null,
                FeedType_Name = null,
                Repository_Name = null
            };
            // An image with no manifest is treated as not a fat manifest.
            var content = new ContentContainer(new RepositoryHeader(this.Repository, tag, this.Image.Manifest?.IsFatManifest ?? false, this.TagTab));

            // Runs before the banner is added, so the subclass content ends up inside the
            // container placed below it.
            await AddContentControlsAsync(content);

            AhControls.Add(this.MainContent,
                new ProGetBanner(this.FeedId, $"{this.RepositoryName}:{this.Tag}", [])
                {
                    { this.RepositoryName, RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName) }
                },
                content
            );
        }
        finally
        {
            // Also runs after the early redirect returns and when a WebException is thrown.
            Feed?.Dispose();
        }
    }
    protected abstract Task AddContentControlsAsync(ContentContainer content);
}
