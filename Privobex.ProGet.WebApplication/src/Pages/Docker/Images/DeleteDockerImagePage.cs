/*
 * Presents a modal form listing a repository's Docker images and deletes the ones the user
 * selects. Each image is listed under one of its tag names, or under its digest when it has no
 * tag. Images and tags are loaded once while the controls are built, and the click handler reuses
 * those lists to turn each selected entry back into a digest. Deletion runs inside one database
 * transaction. Afterwards the modal closes, and it redirects to the feed's browse page when no
 * images are left in the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using StringComparer = System.StringComparer;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Docker.Images;

[SecuredTaskRequired(ProGetSecuredTask.DeleteContainers)]
[CanonicalUrl("/docker-images/delete")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class DeleteDockerImagePage : ProGetSimplePageBase, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string RepositoryName { get; set; } = string.Empty;

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string repositoryName)
    {
        return HttpArgumentProvider.BuildUrl<DeleteDockerImagePage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(RepositoryName), repositoryName)
        );
    }

    protected override void CreateChildControls()
    {
        this.Title = "Delete " + this.RepositoryName + " Images";

        List<DockerImages> images;
        List<DockerImageTags> tags;

        using (var db = new DB.Context())
        {
            images = db.DockerImages_GetImages(this.FeedId, this.RepositoryName).ToList();
            tags = db.DockerImages_GetTags(this.FeedId, this.RepositoryName).ToList();
        }

        // Groups tags by digest, ignoring case, and keeps only the first tag name for each digest,
        // so an image tagged both latest and 1.0 appears once, under whichever of those names the
        // query returned first.
        var taggedImages = tags
            .GroupBy(t => t.Image_Digest, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                t => t.Key,
                t => t.First().Tag_Name,
                StringComparer.OrdinalIgnoreCase
            );

        // The suggestions are the chosen tag names plus the raw digests of images that have no tag
        // at all.
        var ctlImages = new TagTextBox(
            taggedImages.Values.Concat(
                images.Where(i => !taggedImages.ContainsKey(i.Image_Digest))
                .Select(i => i.Image_Digest)
            )
        );

        var b = new PostBackButtonLink
        {
            InnerText = "Delete Images",
            ClickAsync = async () =>
            {
                var idsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var imageText in ctlImages.SelectedTags)
                {
                    // A selected entry is tried as a digest before it is tried as a tag name, and
                    // text matching neither is dropped; the HashSet collapses a digest that is
                    // reached twice, for example through both its tag and its own digest.
                    if (images.Any(i => string.Equals(i.Image_Digest, imageText, StringComparison.OrdinalIgnoreCase)))
                    {
                        idsToDelete.Add(imageText);
                    }
                    else
                    {
                        var tag = tags.FirstOrDefault(t => string.Equals(t.Tag_Name, imageText, StringComparison.OrdinalIgnoreCase));
                        if (tag != null)
                            idsToDelete.Add(tag.Image_Digest);
                    }
                }

                var feed = DockerFeed.GetDockerFeed(this.FeedId);
                bool tagsRemaining;

                using (var db = new DB.Context())
                {
                    db.BeginTransaction();

                    foreach (var image in idsToDelete)
                    {
                        // When the database call reports false, the manifest is removed from the
                        // feed's raw file system instead, using the parsed digest.
                        var deleted = await db.DockerImages_DeleteImageAsync(this.FeedId, this.RepositoryName, image);
                        if (deleted == false)
                        {
                            await feed.RawFileSystem.DeleteDockerManifestAsync(DockerDigest.Parse(image));
                        }
                    }

                    // This runs inside the same open transaction after the deletes, so it reflects
                    // them; an empty result means the repository has no images left and drives the
                    // redirect below.
                    tagsRemaining = (await db.DockerImages_GetImagesAsync(this.FeedId, this.RepositoryName)).Any();

                    db.CommitTransaction();
                }

                if (tagsRemaining)
                    this.CloseModalWindow();
                else
                    this.CloseModalWindow(BrowseFeedPage.BuildUrl(feed.FeedName));
            }
        };

        this.MainContent.Add(
            new SlimFormField("Images to delete:", ctlImages),
            new ActionButtonContainer(b, new CloseModalButtonLink())
        );
    }
}
