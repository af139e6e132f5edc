/*
 * Shared base for pages that show a single Docker tag, resolved from FeedId, RepositoryName and
 * Tag. CreateChildControlsAsync loads the feed, repository, image and tag list into protected
 * properties. It may redirect to the tag overview for cached or remote images the subclass can't
 * show, for non-canonical tag names, or for virtual tags. It then builds the repository header,
 * lets the subclass add its content through AddContentControlsAsync while the feed is still open,
 * and adds a banner above that content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    internal abstract class DockerTagPageBase : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Chooses which tab the RepositoryHeader marks as current for the subclass page.
        /// </summary>
        protected abstract RepositoryHeader.TagTabs TagTab { get; }

        public FeedId FeedId { get; set; }
        public string RepositoryName { get; set; }
        public string Tag { get; set; }

        protected DockerFeed Feed { get; private set; }
        protected Data.Tables.DockerRepositories_Extended Repository { get; private set; }
        protected bool IsLocal { get; private set; }
        protected IList<Data.Tables.DockerRepositoryTags_Extended> Tags { get; private set; }

        protected Data.Tables.DockerImages_Extended Image { get; private set; }
        /// <summary>
        /// Set only when the image is a fat manifest with exactly one non-attestation sub-image, so
        /// the header can point at that single platform image; otherwise it stays null.
        /// </summary>
        protected Data.Tables.DockerImages_Extended SingleSubImage { get; private set; }

        /// <summary>
        /// Subclasses override these to stay on the page for remote or cached images instead of
        /// redirecting to the tag overview.
        /// </summary>
        protected virtual bool SupportsRemoteImages => false;
        protected virtual bool SupportsCachedImages => false;

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Example: feed "main", repository "lib/app", tag "1.0" and a DockerPageUrl RelativeUrl of
        /// "files" gives "/containers/tags/main/lib/app/1.0/files". The repository name goes
        /// through EscapeUriString, which keeps its slashes as path separators, while feed and tag
        /// are fully escaped.
        /// </summary>
        protected static string BuildTagUrl<TPage>(FeedId feedId, string repositoryName, string tag) where TPage : DockerTagPageBase, new()
        {
            var url = new StringBuilder();
            url.Append("/containers/tags/");
            url.Append(Uri.EscapeDataString(feedId.Name));
            url.Append('/');
            url.Append(Uri.EscapeUriString(repositoryName));
            url.Append('/');
            url.Append(Uri.EscapeDataString(tag));
            var relative = typeof(TPage).GetCustomAttribute<DockerPageUrlAttribute>()?.RelativeUrl;
            if (!string.IsNullOrEmpty(relative))
            {
                url.Append('/');
                url.Append(relative);
            }

            return url.ToString();
        }

        protected sealed override async Task CreateChildControlsAsync()
        {
            // The feed is disposed when this block ends, so subclasses may use Feed only inside
            // AddContentControlsAsync, not afterwards.
            using (this.Feed = DockerFeed.GetDockerFeed(this.FeedId.Id))
            {
                if (this.Feed == null)
                    throw new HttpException(404, $"\"{this.FeedId.Name}\" registry was not found.");

                this.Repository = await this.Feed.GetRepositoryAsync(this.RepositoryName) ?? throw new HttpException(404, $"Repository \"{this.RepositoryName}\" was not found in the \"{this.FeedId.Name}\" registry.");
                this.Image = await this.Feed.GetImageAsync(this.RepositoryName, this.Tag) ?? throw new HttpException(404, $"Image \"{this.RepositoryName}:{this.Tag}\" was not found in the \"{this.FeedId.Name}\" registry.");

                // Attestation sub-images are ignored, so a multi-arch manifest with one platform
                // image plus its attestation still counts as single.
                if (this.Image.Manifest?.IsFatManifest == true)
                {
                    var subImages = this.Image.Manifest.SubImages.Where(i => !i.IsAttestationImage).ToList();
                    if (subImages.Count == 1)
                    {
                        this.SingleSubImage = await this.Feed.GetImageAsync(this.RepositoryName, subImages.Single().Digest.ToString());
                    }
                }

                // A cached image redirects only when the subclass supports neither cached nor
                // remote images. A non-cached remote image redirects when remote images aren't
                // supported.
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
                    this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, this.Tag));
                    return;
                }

                // The second argument decides whether connectors are queried. Remote tags are
                // therefore only listed on pages that support remote images.
                this.Tags = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, this.SupportsRemoteImages)).ToList();

                if (!string.IsNullOrEmpty(this.Image?.Canonical_Tag_Name))
                {
                    // The comparison ignores case, so a tag differing only in case from the
                    // canonical name renders without redirecting. Any other mismatch redirects to
                    // the canonical tag.
                    if (!this.Image.Canonical_Tag_Name.Equals(this.Tag, StringComparison.OrdinalIgnoreCase))
                    {
                        this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, this.Image.Canonical_Tag_Name));
                        return;
                    }
                }
                else
                {
                    // if tag is not a permitted informational tag and is a virtual tag, redirect to the lowest semver tag of the same image if one exists
                    if (this.Feed.EnableStrictVersioning &&
                        !this.Feed.PermittedInformationalTags.Contains(this.Tag, StringComparer.OrdinalIgnoreCase) &&
                        SemanticVersion2.TryParse(this.Tag) == null &&
                        DockerVirtualTag.TryParse(this.Tag, out var _))
                    {
                        // Picks the lowest semantic version among tags that share this image's
                        // digest. Example: same-digest tags "2.0.1", "2.0.0" and "latest" give
                        // "2.0.0"; if none parse, no redirect happens.
                        var version = this.Tags
                            .Where(t => t.Image_Digest == this.Image.Image_Digest)
                            .Select(t => SemanticVersion2.TryParse(t.Tag_Name))
                            .Where(t => t != null)
                            .OrderBy(t => t)
                            .FirstOrDefault();

                        if (version != null)
                        {
                            this.Context.Response.Redirect(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, version.ToString()));
                            return;
                        }
                    }
                }

                // A tag record is built from the loaded image rather than taken from Tags, so the
                // header works even when the requested tag is a digest that has no matching entry
                // in the list.
                var imageTag = new Data.Tables.DockerRepositoryTags_Extended
                {
                    Tag_Name = this.Tag,
                    Feed_Name = this.Feed.FeedName,
                    FeedType_Name = this.Feed.Data.FeedType_Name,
                    Repository_Name = this.RepositoryName,
                    DockerImage_Id = this.Image.DockerImage_Id,
                    Cached_Indicator = this.Image.Cached_Indicator,
                    Image_Digest = this.Image.Image_Digest
                };

                Data.Tables.DockerRepositoryTags_Extended subImageTag = null;
                if (this.SingleSubImage != null)
                {
                    // The sub-image has no tag name of its own, so its digest is used as Tag_Name.
                    subImageTag = new Data.Tables.DockerRepositoryTags_Extended
                    {
                        Tag_Name = this.SingleSubImage.Image_Digest,
                        Feed_Name = this.Feed.FeedName,
                        FeedType_Name = this.Feed.Data.FeedType_Name,
                        Repository_Name = this.RepositoryName,
                        DockerImage_Id = this.SingleSubImage.DockerImage_Id,
                        Cached_Indicator = this.SingleSubImage.Cached_Indicator,
                        Image_Digest = this.SingleSubImage.Image_Digest
                    };
                }

                var content = new ContentContainer(
                    new RepositoryHeader(this.Repository, imageTag, this.Image.Manifest?.IsFatManifest == true, subImageTag, this.TagTab)
                );

                // Subclass content is added before the banner is built; it follows the banner on
                // the page.
                await this.AddContentControlsAsync(content);

                // Example banner titles: tag "latest" in "app" gives "app:latest", while a digest
                // tag gives "app - " followed by the digest's 12-length hash string.
                var digest = DockerDigest.TryParse(this.Tag);

                this.MainContent.Add(
                    new ProGetBanner(
                        this.FeedId,
                        this.RepositoryName + (digest == null ? ":" : " - ") + (digest?.ToHashString(12) ?? this.Tag),
                        new[] { new BannerSection(this.RepositoryName, RepositoryOverviewPage.BuildUrl(this.FeedId, this.RepositoryName)) }
                    ),
                    content
                );
            }
        }

        /// <summary>
        /// Called once per request after all loading and redirect checks have passed. The content
        /// already holds the header when subclasses append to it.
        /// </summary>
        protected abstract Task AddContentControlsAsync(ContentContainer content);
    }
}
