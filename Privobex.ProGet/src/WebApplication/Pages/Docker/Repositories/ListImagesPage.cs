/*
 * Renders a Docker repository's images as a sortable table. AddContentControlsAsync builds the
 * header row and hands GetRowsAsync to the table, which calls it to stream the rows. GetRowsAsync
 * loads the repository's images and all of its tags, sorts the images in memory by the requested
 * column key, then yields an empty-message row followed by one row per image. An image's tag name
 * is its canonical tag, or else the first tag whose image id matches. The vulnerability cell
 * depends on the feed's features, the licence and the feed's layer scanning setting.
 */
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[PageTitle("Repository Images")]
[DockerPageUrl("images")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeeds)]
internal sealed class ListImagesPage : DockerRepositoryPageBase
{
    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Images;
    protected override bool SupportsCachedRepositories => true;

    public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<ListImagesPage>(feedId, repositoryName);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // Each OrderByKey string must match a case label in GetRowsAsync. Vulnerabilities has no
        // key, so it cannot be sorted. It is hidden when the feed lacks vulnerability scanning,
        // matching the hidden cells that GetVulnCellAsync returns in that case.
        var table = new AhTable(
            new AhTableHeaderRow(new AhTableHeaderCell("Digest") { OrderByKey = "Image_Digest" }, new AhTableHeaderCell("Tag") { OrderByKey = "Tag_Name" }, new AhTableHeaderCell("Published") { OrderByKey = "Published_Date" }, new AhTableHeaderCell("Vulnerabilities") { Visible = Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) }, new AhTableHeaderCell("# Downloads") { OrderByKey = "Download_Count" }),
            new AhTableRow[] { }
        )
        {
            AllowOrdering = true,
            GetRowsAsync = GetRowsAsync,
        };

        content.Controls.Add(
            new TitledContainer("Images in " + this.RepositoryName,
                table
            )
        );

        // Nothing is awaited here; rows are loaded later, when the table invokes GetRowsAsync.
        return Task.CompletedTask;
    }
    private async IAsyncEnumerable<AhTableRow> GetRowsAsync(AhTableFilter input, [EnumeratorCancellation] CancellationToken cancellation)
    {
        var images = await this.Feed.GetRepositoryImagesAsync(this.RepositoryName);
        // Tags are loaded once so that GetTagName and GetVulnCellAsync can look up each image's
        // tag in memory.
        var allTags = await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, false);

        // An empty or unrecognized key leaves the images in the order the feed returned them.
        if (!string.IsNullOrWhiteSpace(input.OrderBy))
        {
            switch (input.OrderBy)
            {
                // With strict versioning, tags are compared as semantic versions, so 1.10.0 sorts
                // after 1.9.0 instead of before it as plain text would. Tags that fail to parse
                // become null, and the default comparer places nulls first when ascending.
                case "Tag_Name" when this.Feed.EnableStrictVersioning:
                    {
                        SemanticVersion2? GetSemVer(DockerImages_Extended image)
                            => SemanticVersion2.TryParse(GetTagName(image));

                        images = input.Descending
                            ? [.. images.OrderByDescending(t => GetSemVer(t))]
                            : [.. images.OrderBy(t => GetSemVer(t))];
                        break;
                    }
                // Without strict versioning, tags compare as plain strings. Untagged images have a
                // null tag and sort first when ascending.
                case "Tag_Name":
                    {
                        images = input.Descending
                            ? [.. images.OrderByDescending(t => GetTagName(t))]
                            : [.. images.OrderBy(t => GetTagName(t))];
                        break;
                    }
                case "Image_Digest":
                    // Sorts on the first 12 characters of the digest's hash string, which is the
                    // same text shown in the Digest column. A digest that does not parse yields
                    // null.
                    static string? GetHash(DockerImages_Extended image) 
                        => DockerDigest.TryParse(image.Image_Digest)?.ToHashString()?[..12];

                    images = input.Descending
                        ? [.. images.OrderByDescending(t => GetHash(t))]
                        : [.. images.OrderBy(t => GetHash(t))];
                    break;

                case "Published_Date":
                    images = input.Descending
                        ? [.. images.OrderByDescending(t => t.Published_Date)]
                        : [.. images.OrderBy(t => t.Published_Date)];
                    break;

                case "Download_Count":
                    images = input.Descending
                        ? [.. images.OrderByDescending(t => t.Download_Count)]
                        : [.. images.OrderBy(t => t.Download_Count)];
                    break;
            }
        }

        // This row is always yielded but is visible only when the list is empty. Its span of 5
        // covers all five header columns.
        yield return new AhTableRow(new AhTableCell(new I("There are no images in this repository.")) { ColumnSpan = 5 })
        {
            Visible = images.Count <= 0,
        };

        foreach (var image in images)
        {
            var digest = DockerDigest.Parse(image.Image_Digest).ToHashString()[..12];
            var tag = GetTagName(image);
            object tagElem;
            if (tag == null)
            {
                // An image with neither a canonical tag nor a matching tag row shows a warning
                // block instead of a link.
                var untagged = new InfoBlock("untagged") { BlockType = InfoBlockType.Warning, Solid = false };
                untagged.Attributes.Add("title", "this may be automatically deleted");

                tagElem = untagged;
            }
            else
            {
                tagElem = new A(TagOverviewPage.BuildUrl(image.Feed_Id, image.Repository_Name, tag), tag);
            }

            var publishedDate = WUtil.FormatUtcDateTime(image.Published_Date, DateTimeFormat.Full);

            var vulnCount = await GetVulnCellAsync(image);

                    // A count of 42 with a recorded last download shows "42 (last " plus the
                    // relative time plus ")". With no date recorded, it shows just "42".
                    yield return new AhTableRow(
                        digest,
                        tagElem,
                        publishedDate,
                        vulnCount,
                        image.LastDownload_Date is null ? $"{image.Download_Count}" : $"{image.Download_Count} (last {WUtil.FormatUtcDateTime(image.LastDownload_Date, DateTimeFormat.Relative)})"

                    );
        }
        

        // The canonical tag wins. Otherwise the first tag in allTags with the same DockerImage_Id
        // is used, or null when none matches.
        string? GetTagName(DockerImages_Extended image) => image.Canonical_Tag_Name ?? allTags.FirstOrDefault(t => t.DockerImage_Id == image.DockerImage_Id)?.Tag_Name;

        // The checks run in order. If scanning is off, the cell is hidden to line up with the
        // hidden header. Remote or untagged images get N/A. Free, edge-node or invalid licences
        // get Hidden. If layer scanning is off, the cell shows Disabled. Otherwise the cell links
        // to the tag's vulnerability page, showing a null count as 0.
        async Task<AhTableCell> GetVulnCellAsync(DockerImages_Extended image)
        {
            if (!this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
                return new AhTableCell { Visible = false };

            var tagName = image.Canonical_Tag_Name ?? allTags.FirstOrDefault(t => t.DockerImage_Id == image.DockerImage_Id)?.Tag_Name;
            if (image.IsRemote || tagName == null)
                return new AhTableCell("N/A");

            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                return new AhTableCell(new InfoBlock(InfoBlockType.Warning, "Hidden") { Title = "Not available on ProGet Free edition." });

            if (!(this.Feed.FeedConfig?.EnableLayerScanning ?? false))
                return new AhTableCell(new InfoBlock(InfoBlockType.Info, "Disabled") { Title = "Layer scanning is not enabled on this feed." });

            var vulnUrl = ListImageVulnerabilitiesPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, tagName);
            return new AhTableCell(new A(vulnUrl, image.DockerImage_Vulnerability_Count?.ToString() ?? "0"));
        }
    }

    protected override void AddSideBySideResources()
    {
        // Attaches this page's own stylesheet as a client resource.
        this.IncludeClientResource(new StylesheetResource("/pages/docker/repositories/listimagespage.cs.css"));
    }
}
