/*
 * Shows a sortable table of the images in one Docker repository of a feed, with columns for
 * digest, tag, publish date, an optional vulnerability summary and download count. The table's
 * GetRows callback loads the repository's images and tags from the feed, sorts the images in
 * memory by the column key the user picked, and builds one row per image. It also adds an
 * empty-state row that shows only when there are no images. Local functions inside the callback
 * share the loaded tag list: they resolve each image's tag name and choose the vulnerability
 * status block and link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    [PageTitle("Repository Images")]
    [DockerPageUrl("images")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewDetailedFeedInfo)]
    internal sealed class ListImagesPage : DockerRepositoryPageBase
    {
        protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Images;

        protected override bool SupportsCachedRepositories => true;

        /// <summary>
        /// Delegates to the base class's generic URL helper, passing this page type so the URL
        /// points at the images tab of the given repository.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<ListImagesPage>(feedId, repositoryName);

        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            // Each OrderByKey must match a case in the switch inside GetRows. The Vulnerabilities
            // header has no key, so that column can't be sorted. Its Visible condition is repeated
            // in getVulnerabilityCellAsync, so the header and the cells hide together.
            var header = new AhTableHeaderRow(
                new AhTableHeaderCell("Digest") { OrderByKey = "Image_Digest" },
                new AhTableHeaderCell("Tag") { OrderByKey = "Tag_Name" },
                new AhTableHeaderCell("Published") { OrderByKey = "Published_Date" },
                new AhTableHeaderCell("Vulnerabilities") { Visible = this.Feed.SupportsVulnerabilities && this.Feed.FeedConfig.VulnerabilitiesEnabled && this.Feed.FeedConfig.EnableLayerScanning },
                new AhTableHeaderCell("# Downloads") { OrderByKey = "Download_Count" }
            );

            var table = new AhTable(header)
            {
                AllowOrdering = true,
                GetRows = async input =>
                {
                    // Images and tags are fetched again each time the table asks for rows. The
                    // local functions below capture allTags to resolve tag names for images that
                    // have no canonical tag.
                    var images = await this.Feed.GetRepositoryImagesAsync(this.RepositoryName);
                    var allTags = await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, suppressTimestamps: false);

                    // When OrderBy is empty, or is a key with no matching case, the images keep
                    // the order the feed returned.
                    if (!string.IsNullOrWhiteSpace(input.OrderBy))
                    {
                        switch (input.OrderBy)
                        {
                            case "Tag_Name":
                                // With strict versioning, tags are compared as parsed semantic
                                // versions. Otherwise they are compared as strings, where "1.10"
                                // sorts before "1.9" because '1' comes before '9'.
                                if (this.Feed.EnableStrictVersioning)
                                    images = (input.Desc) ? images.OrderByDescending(t => SemanticVersion2.TryParse(getImageTag(t))).ToList() : images.OrderBy(t => SemanticVersion2.TryParse(getImageTag(t))).ToList();
                                else
                                    images = (input.Desc) ? images.OrderByDescending(t => getImageTag(t)).ToList() : images.OrderBy(t => getImageTag(t)).ToList();
                                break;
                            case "Image_Digest":
                                // The sort key is the same 12-character hash prefix shown in the
                                // Digest column, so the sort follows what the user sees. LINQ
                                // ordering is stable, so images with equal prefixes keep their
                                // feed order.
                                images = (input.Desc) ? images.OrderByDescending(t => DockerDigest.TryParse(t.Image_Digest)?.ToHashString()?.Substring(0, 12)).ToList() : images.OrderBy(t => DockerDigest.TryParse(t.Image_Digest)?.ToHashString()?.Substring(0, 12)).ToList();
                                break;
                            case "Published_Date":
                                images = (input.Desc) ? images.OrderByDescending(t => t.Published_Date).ToList() : images.OrderBy(t => t.Published_Date).ToList();
                                break;
                            case "Download_Count":
                                images = (input.Desc) ? images.OrderByDescending(t => t.Download_Count).ToList() : images.OrderBy(t => t.Download_Count).ToList();
                                break;
                        }
                    }

                    var rows = new List<AhTableRow>();

                    // The empty-state row is always added but is visible only when the list is
                    // empty. Its ColumnSpan of 5 covers all five header columns.
                    rows.Add(new AhTableRow(new AhTableCell(new I("There are no images in this repository.")) { ColumnSpan = 5 })
                    {
                        Visible = images.Count <= 0
                    });

                    foreach (var image in images)
                    {
                        // Unlike the sort key, this uses Parse rather than TryParse, so a digest
                        // string that can't be parsed throws here instead of yielding null.
                        var digest = DockerDigest.Parse(image.Image_Digest).ToHashString().Substring(0, 12);
                        var tag = getTagHtml(image);
                        var publishDate = WUtil.FormatUtcDateTime(image.Published_Date);
                        // Awaited inside the loop, so each image's vulnerability lookups finish
                        // before the next row is built.
                        var vulnerabilities = await getVulnerabilityCellAsync(image);

                        rows.Add(
                            new AhTableRow(
                                digest,
                                tag,
                                publishDate,
                                vulnerabilities,
                                image.Download_Count + (image.LastDownload_Date is not null ? $" (last {WUtil.FormatUtcDateTime(image.LastDownload_Date, DateTimeFormat.Relative)})" : "")
                            )
                        );
                    }

                    return rows;

                    async Task<AhTableCell> getVulnerabilityCellAsync(DockerImages_Extended image)
                    {
                        // The column is hidden unless the feed supports vulnerabilities and both
                        // vulnerability reporting and layer scanning are enabled; the header cell
                        // checks the same conditions, so a hidden cell keeps the row
                        // aligned with that header.
                        if (!this.Feed.SupportsVulnerabilities || !this.Feed.FeedConfig.VulnerabilitiesEnabled || !this.Feed.FeedConfig.EnableLayerScanning)
                        {
                            // Returns a hidden cell instead of skipping the cell, so every row
                            // keeps five cells in line with the five headers.
                            return new AhTableCell { Visible = false };
                        }

                        // Remote images return before any vulnerability or package lookup, so no
                        // database calls are made for them.
                        if (image.IsRemote)
                        {
                            return new AhTableCell(Localization.ListImagesPage.Vulnerability.NotApplicable);
                        }

                        var (vulnerabilities, packageNames, assessments) = await this.Feed.GetImageVulnerabilitiesAsync(image.DockerImage_Id);

                        var packages = await DB.DockerImages_GetImagePackagesAsync(image.DockerImage_Id);

                        InfoBlockType infoType;
                        LocalizedString infoTitle, infoStatus;

                        // The licensing check comes first, so a restricted license shows "not
                        // scanned" even when the image has packages. The block type tells the two
                        // cases apart: Warning for licensing, Info for an image with no packages.
                        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid || packages.Count <= 0)
                        {
                            infoType = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? InfoBlockType.Warning : InfoBlockType.Info;
                            infoStatus = Localization.ListImagesPage.Vulnerability.NotScanned.Status;
                            infoTitle = Localization.ListImagesPage.Vulnerability.NotScanned.Title;
                        }
                        else if (vulnerabilities.Count == 0)
                        {
                            infoType = InfoBlockType.Success;
                            infoStatus = Localization.ListImagesPage.Vulnerability.None.Status;
                            infoTitle = Localization.ListImagesPage.Vulnerability.None.Title;
                        }
                        else if (vulnerabilities.Any(v => v.Severity_Code == "E" || v?.BlockDownload_Indicator == YNIndicator.Yes))
                        {
                            infoType = InfoBlockType.Error;
                            infoStatus = Localization.ListImagesPage.Vulnerability.Severe.Status;
                            infoTitle = Localization.ListImagesPage.Vulnerability.Severe.Title;
                        }
                        else if (vulnerabilities.Any(v => v.AssessmentType_Id is null))
                        {
                            infoType = InfoBlockType.Warning;
                            infoStatus = Localization.ListImagesPage.Vulnerability.Unassessed.Status;
                            infoTitle = Localization.ListImagesPage.Vulnerability.Unassessed.Title;
                        }
                        else if (vulnerabilities.All(v => v.Severity_Code == "N"))
                        {
                            infoType = InfoBlockType.Info;
                            infoStatus = Localization.ListImagesPage.Vulnerability.Assessed.Status;
                            infoTitle = Localization.ListImagesPage.Vulnerability.Assessed.Title;
                        }
                        else
                        { 
                            infoType = InfoBlockType.Warning;
                            infoStatus = Localization.ListImagesPage.Vulnerability.Vulnerable.Status;
                            infoTitle = Localization.ListImagesPage.Vulnerability.Vulnerable.Status;
                        }

                        // Puts the status block and the vulnerability link or label in one cell.
                        // The "vulnerabilities" class lets the page stylesheet target this column.
                        return new AhTableCell(
                            new InfoBlock(infoStatus)
                            {
                                Solid = false,
                                BlockType = infoType
                            },
                            getVulnerabilityLink(image, vulnerabilities)
                        )
                        {
                            Class = "vulnerabilities"
                        };
                    }

                    // gets the canonical tag name, or the first available tag, or nothing
                    string getImageTag(DockerImages_Extended image)
                    {
                        // Returns null when there is no canonical tag and no loaded tag points at
                        // this image's id. Both sorting and getTagHtml treat that null as
                        // untagged.
                        return image.Canonical_Tag_Name ?? allTags.FirstOrDefault(t => t.DockerImage_Id == image.DockerImage_Id)?.Tag_Name;
                    }

                    object getTagHtml(DockerImages_Extended image)
                    {
                        var tag = getImageTag(image);
                        if (tag is null)
                        {
                            // Untagged images get a warning block with a hover title instead of a
                            // link, because the tag overview page needs a tag name in its URL.
                            var untaggedInfo = new InfoBlock("untagged")
                            {
                                BlockType = InfoBlockType.Warning,
                                Solid = false
                            };
                            untaggedInfo.Attributes.Add("title", "this may be automatically deleted");

                            return untaggedInfo;
                        }

                        return new A(TagOverviewPage.BuildUrl((FeedId)image.Feed_Id, image.Repository_Name, tag), tag);
                    }

                    object getVulnerabilityLink(DockerImages_Extended image, IList<PgvdVulnerabilities_Extended> vulnerabilities)
                    {
                        // The vulnerability detail page is addressed by tag, so the tag is
                        // resolved here the same way as in getImageTag.
                        var tag = image.Canonical_Tag_Name ?? allTags.FirstOrDefault(t => t.DockerImage_Id == image.DockerImage_Id)?.Tag_Name;
                        if (tag is null)
                        {
                            // The label counts assessed vulnerabilities against the total. For
                            // example, 2 with an assessment id out of 5 passes (2, 5). For
                            // untagged images this label is shown as a warning block, even when
                            // the count is zero, because no link can be built.
                            var untaggedInfo = new InfoBlock(Localization.ListImagesPage.Vulnerability.AssessedLabel(vulnerabilities.Count(v => v.PgvdAssessments_Id is not null), vulnerabilities.Count))
                            {
                                BlockType = InfoBlockType.Warning,
                                Solid = false
                            };
                            untaggedInfo.Attributes.Add("title", "this is untagged and may be automatically deleted");

                            return untaggedInfo;
                        }

                        // Tagged images get the same label as a link to the vulnerability list for
                        // that tag. The link is hidden when the image has no vulnerabilities.
                        return new A(Localization.ListImagesPage.Vulnerability.AssessedLabel(vulnerabilities.Count(v => v.PgvdAssessments_Id is not null), vulnerabilities.Count))
                        {
                            Href = ListImageVulnerabilitiesPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, tag),
                            Class = "count",
                            Visible = vulnerabilities.Count > 0
                        };
                    }
                }
            };

            content.Controls.Add(
                new TitledContainer(
                    "Images in " + this.RepositoryName,
                    table
                )
            );

            // Nothing here is asynchronous. The rows come from the GetRows callback rather than
            // from this method, so a completed task is returned.
            return Task.CompletedTask;
        }

        protected override void AddSideBySideResources()
        {
            // Registers the stylesheet for this page, which is where the "vulnerabilities" and
            // "count" classes set above can be styled.
            this.IncludeClientResource(new StylesheetResource("/pages/docker/repositories/listimagespage.cs.css"));
        }
    }
}
