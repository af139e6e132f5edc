/*
 * Renders the Overview tab of a Docker repository. For a repository that comes from a connector,
 * it shows only a note with a secured link to create a local repository, then stops. For a local
 * repository, it may first show a vulnerability summary box. It then shows the tag and push
 * commands, a table of the ten most recently published images and the repository description, in
 * two columns.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[DockerPageUrl("overview")]
[SecuredTaskRequired(ProGetSecuredTask.BrowseFeeds)]
internal sealed class RepositoryOverviewPage : DockerRepositoryPageBase
{
    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Overview;
    /// <summary>
    /// Remote repositories are allowed here, so AddContentControlsAsync must handle them itself,
    /// which the IsRemote branch does.
    /// </summary>
    protected override bool SupportsRemoteRepositories => true;

    public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<RepositoryOverviewPage>(feedId, repositoryName);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        if (this.Repository.IsRemote)
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P(
                        this.RepositoryName + " is a remote repository from a connector. If you push an image to this feed (i.e. " + this.Feed.ProGetBaseUrl + "), then a local repository will be automatically created. You can also ",
                        new ModalHyperLink(EditRepositoryPage.BuildUrl(this.FeedId, this.RepositoryName), "create a local repository").ToSecuredLink(ProGetSecuredTask.AdminFeeds, this.FeedId),
                        "."
                    )
                )
            );
            // Returning early skips the vulnerability summary, the usage commands and the two
            // columns, so a remote repository shows only this note.
            return;
        }

        // The summary needs all three conditions: feed support, vulnerabilities enabled and layer
        // scanning enabled. If any of them is off, no vulnerability box appears at all.
        if (this.Feed.SupportsVulnerabilities && this.Feed.FeedConfig.VulnerabilitiesEnabled && this.Feed.FeedConfig.EnableLayerScanning)
        {

            var (vulns, packages, assessments) = await this.Feed.GetRepositoryVulnerabilitiesAsync(this.Repository.DockerRepository_Id);
            if (vulns.Count > 0)
            {
                // The order of the branches sets precedence. If any vulnerability has no
                // assessment id, the result is a warning even when another one has code "E". For
                // example, one unassessed vulnerability plus one "E" gives the first warning. Only
                // when every vulnerability is assessed do the code checks run: any "E" gives an
                // error, all "N" gives information, and any other mix gives a warning.
                if (vulns.Any(v => v.PgvdAssessments_Id == null))
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Warning, "This repository has images with unassessed security vulnerabilities."));
                }
                else if (vulns.Any(v => v.Severity_Code == "E"))
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Error, "This repository has images with severe security vulnerabilities."));
                }
                else if (vulns.All(v => v.Severity_Code == "N"))
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Information, "All vulnerabilities for images in this repository have been assessed."));
                }
                else
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Warning, "This repository has images with security vulnerabilities."));
                }
            }
            else
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Success, "No security vulnerabilities were found in this repository."));
            }
        }

        content.Controls.Add(
            new TitledContainer(
                "Usage Instructions",
                new P("To publish a container image to this registry, you must first retag it with the repository url, and then push it as follows:"),
                new ConsoleCode($"docker tag {this.RepositoryName}:«tag-name» {this.Feed.ProGetBaseUrl}{this.RepositoryName}:«tag-name»"),
                new ConsoleCode("docker push " + this.Feed.ProGetBaseUrl + this.RepositoryName + ":«tag-name»"),
                new P("Note that «tag-name» must be semver2-compliant or a permitted informational tag.") { Visible = this.Feed.EnableStrictVersioning }
            )
        );

        // The tags are loaded so that getTagElement can name images that have no canonical tag.
        var allTags = await this.Feed.GetRepositoryTagsAsync(this.RepositoryName);
        var allImages = await this.Feed.GetRepositoryImagesAsync(this.RepositoryName);

        var recentImages = allImages.OrderByDescending(i => i.Published_Date).Take(10);
        // The table rows come from DB.DockerImages_GetImages, newest Published_Date first, capped
        // at 10. The digest column shows only the first 12 characters of the parsed digest's hash
        // string.
        var left = new TitledContainer(
            "Recent Images",
            new StyledTable(
                new StyledTableHeaderRow("Tag", "Digest", "Published"),
                from image in DB.DockerImages_GetImages(this.FeedId, this.RepositoryName).OrderByDescending(i => i.Published_Date).Take(10)
                select new StyledTableRow(
                    getTagElement(image),
                    DockerDigest.Parse(image.Image_Digest).ToHashString().Substring(0, 12),
                    WUtil.FormatUtcDateTime(image.Published_Date, DateTimeFormat.Full)
                )
            )
        );

        // The tag is resolved in this order: Canonical_Tag_Name first, then the first entry in
        // allTags with the same DockerImage_Id. If neither exists, the image shows a minor
        // "untagged" block with a tooltip instead of a link to its tag page.
        object getTagElement(Data.Tables.DockerImages_Extended image)
        {
            var tag = image.Canonical_Tag_Name ?? allTags.FirstOrDefault(t => t.DockerImage_Id == image.DockerImage_Id)?.Tag_Name;
            if (tag == null)
                return new InfoBlock("untagged") { BlockType = InfoBlockType.Minor, Solid = false, Attributes = { { "title", "this may be automatically deleted" } } };

            return new A(TagOverviewPage.BuildUrl(image.Feed_Id, image.Repository_Name, tag), tag);
        }

        // The edit link is secured by AdminFeeds on this feed. The description is rendered as
        // Markdown when it is not empty; otherwise an italic placeholder is shown.
        var right = new TitledContainer(
            new TitledContainerHeading(
                "Repository Description",
                new ModalHyperLink(EditRepositoryPage.BuildUrl(this.Repository.DockerRepository_Id), "edit").ToSecuredLink(ProGetSecuredTask.AdminFeeds, this.FeedId)
            ),
            !string.IsNullOrEmpty(this.Repository.FullDescription_Text)
            ? new MarkdownTextElement(this.Repository.FullDescription_Text)
            : new P(new I("No description provided"))
        );

        // The recent-images table goes in the left column and the description in the right.
        content.Controls.Add(new TwoColumnContainer(left, right));
    }
}
