/*
 * Renders a Docker repository's tags as an ordered, paged table. Rows come from the table's
 * GetRows callback, which loads every tag, sorts the whole list in memory by the requested key,
 * and then takes the requested page. GetTagType labels each tag, and that label decides whether
 * the name links to the tag page and whether the type is shown as an error. The vulnerability
 * column appears only when the feed supports vulnerabilities, has them enabled and has layer
 * scanning enabled.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.IssueSources;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.AuditTrails;
using Privobex.ProGet.WebApplication.Pages.Common;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

/// <summary>
/// Remote repositories are accepted here, so rows can describe remote tags, which get an unknown
/// digest and no vulnerability lookup.
/// </summary>
[PageTitle("Repository Tags")]
[DockerPageUrl("tags")]
[SecuredTaskRequired(ProGetSecuredTask.ViewRepostiory)]
internal sealed class ListTagsPage : DockerRepositoryPageBase
{
    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Tags;

    protected override bool SupportsRemoteRepositories => true;

    public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<ListTagsPage>(feedId, repositoryName);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // The OrderByKey values are property names taken with nameof, and GetRows switches on
        // those same strings, so a key changed here must also be changed in the switch.
        var containerTable = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Tag") { OrderByKey = nameof(DockerRepositoryTags_Extended.Tag_Name) },
                new AhTableHeaderCell("Type"),
                new AhTableHeaderCell("Comments"),
                new AhTableHeaderCell("Digest") { OrderByKey = nameof(DockerRepositoryTags_Extended.Image_Digest) },
                new AhTableHeaderCell("Vulnerabilities") { Visible = this.Feed.SupportsVulnerabilities && this.Feed.FeedConfig.VulnerabilitiesEnabled && this.Feed.FeedConfig.EnableLayerScanning },
                new AhTableHeaderCell("Created") { OrderByKey = nameof(DockerRepositoryTags_Extended.Created_Date) }
            ))
        {
            AllowPaging = true,
            AllowOrdering = true,
            PageLength = 1000,
            GetRows = async input =>
            {
                // Sorting and paging happen in memory after this call, so each page request loads
                // the repository's full tag list.
                var allTags = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, true)).ToList();
                // With no order key, tags keep the order the feed returned, and an unrecognised
                // key also falls through the switch without changing that order.
                if (!string.IsNullOrWhiteSpace(input.orderBy))
                {
                    switch (input.orderBy)
                    {
                        case nameof(DockerRepositoryTags_Extended.Tag_Name):
                            // With strict versioning, tags are ordered by their parsed
                            // SemanticVersion2, so 1.9.0 sorts before 1.10.0, which an ordinary
                            // string comparison reverses because '1' sorts before '9'.
                            if (this.Feed.EnableStrictVersioning)
                                allTags = allTags.OrderByDirection(input.sortDesc, t => SemanticVersion2.TryParse(t.Tag_Name)).ToList();
                            else
                                allTags = allTags.OrderByDirection(input.sortDesc, t => t.Tag_Name).ToList();
                            break;
                        case nameof(DockerRepositoryTags_Extended.Image_Digest):
                            // The key is the first 12 characters of the hash, which is the text
                            // the Digest column shows, and the null-conditionals give a null key
                            // instead of an exception when the digest does not parse.
                            allTags = allTags.OrderByDirection(input.sortDesc, t => DockerDigest.TryParse(t.Image_Digest)?.ToHashString()?[..12]).ToList();
                            break;
                        case nameof(DockerRepositoryTags_Extended.Created_Date):
                            allTags = allTags.OrderByDirection(input.sortDesc, t => t.Created_Date).ToList();
                            break;
                    }
                }

                var rows = new List<AhTableRow>();
                // The empty-state row is always added but is visible only when there are no tags
                // at all.
                rows.Add(new AhTableRow(new AhTableCell(new I("There are no tags in this repository.")) { ColumnSpan = 5 }) { Visible = allTags.Count == 0 });
                // Without an offset or limit, the page starts at 0 and takes 1000 rows, which
                // matches PageLength.
                foreach (var tag in allTags.Skip(input.offset ?? 0).Take(input.limit ?? 1000))
                {
                    var type = this.GetTagType(tag);
                    var row = new AhTableRow();
                    // Virtual tags are shown as plain text, and every other type links to the tag
                    // overview page.
                    if (type is "virtual")
                        row.Cells.Add(new AhTableCell(tag.Tag_Name));
                    else
                        row.Cells.Add(new AhTableCell(new A(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, tag.Tag_Name), tag.Tag_Name)));
                    if (type is "invalid")
                        row.Cells.Add(new AhTableCell(new InfoBlock(type) { BlockType = InfoBlockType.Error, Solid = false }));
                    else
                        row.Cells.Add(new AhTableCell(type));
                    if (string.IsNullOrEmpty(tag.Comments_Text))
                        row.Cells.Add(new AhTableCell(new I("none")));
                    else
                        row.Cells.Add(new AhTableCell(tag.Comments_Text));
                    // Remote tags have no digest to show, and other tags show the same
                    // 12-character hash prefix used for sorting.
                    if (tag.IsRemote)
                        row.Cells.Add(new AhTableCell(new I("unknown")));
                    else
                        row.Cells.Add(new AhTableCell(DockerDigest.Parse(tag.Image_Digest).ToHashString()[..12]));

                    // This is the same test that makes the Vulnerabilities header visible, so a
                    // row gets this cell only when the header exists and the columns stay aligned.
                    if (this.Feed.SupportsVulnerabilities && this.Feed.FeedConfig.VulnerabilitiesEnabled && this.Feed.FeedConfig.EnableLayerScanning)
                    {
                        // Remote tags, virtual tags and tags without a positive image id are not
                        // looked up and show a not-applicable label.
                        if (tag.IsRemote || type is "virtual" || tag.DockerImage_Id <= 0)
                        {
                            row.Cells.Add(new AhTableCell(Localization.ListTagsPage.Vulnerability.NotApplicable));
                        }
                        else
                        {
                            var vulnerabilities = await this.Feed.GetImageVulnerabilitiesAsync(tag.DockerImage_Id);
                            var hasLayerPkgs = (await DB.DockerImages_GetImagePackagesAsync(tag.DockerImage_Id)).Count > 0;
                            // The image counts as not scanned when layer scanning is off or when
                            // no packages were recorded for its layers.
                            var storageDisabled = !(this.Feed.FeedConfig?.EnableLayerScanning ?? false) || !hasLayerPkgs;
                            var isOSS = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
                            // Arms are tried from the top. The free, edge-node or invalid licence
                            // case always shows an error "not scanned". Otherwise missing scan
                            // data shows a warning "not scanned". Otherwise zero findings shows
                            // information, and any "E" severity or download block shows critical.
                            // Next, any finding without an assessment type shows unassessed, and
                            // all-"N" shows assessed. Anything else shows vulnerable. For example,
                            // findings {"N" assessed, "N" unassessed} stop at unassessed before
                            // the all-"N" arm is reached.
                            var (type2, status, title) = (isOSS, storageDisabled) switch
                            {
                                (false, true) => (InfoBlockType.Warning, Localization.ListTagsPage.Vulnerability.NotScanned.Status, Localization.ListTagsPage.Vulnerability.NotScanned.Title),
                                (true, _) => (InfoBlockType.Error, Localization.ListTagsPage.Vulnerability.NotScanned.Status, Localization.ListTagsPage.Vulnerability.NotScanned.Title),
                                _ => vulnerabilities.Item1.Count switch
                                {
                                    0 => (InfoBlockType.Information, Localization.ListTagsPage.Vulnerability.None.Status, Localization.ListTagsPage.Vulnerability.None.Title),
                                    _ when vulnerabilities.Item1.Any(v => v is { Severity_Code: "E" } or { BlockDownload_Indicator: Privobex.Data.YNIndicator.Yes }) => (InfoBlockType.Critical, Localization.ListTagsPage.Vulnerability.Severe.Status, Localization.ListTagsPage.Vulnerability.Severe.Title),
                                    _ when vulnerabilities.Item1.Any(v => v.AssessmentType_Id == null) => (InfoBlockType.Error, Localization.ListTagsPage.Vulnerability.Unassessed.Status, Localization.ListTagsPage.Vulnerability.Unassessed.Title),
                                    _ when vulnerabilities.Item1.All(v => v.Severity_Code == "N") => (InfoBlockType.Warning, Localization.ListTagsPage.Vulnerability.Assessed.Status, Localization.ListTagsPage.Vulnerability.Assessed.Title),
                                    _ => (InfoBlockType.Error, Localization.ListTagsPage.Vulnerability.Vulnerable.Status, Localization.ListTagsPage.Vulnerability.Vulnerable.Status)
                                },
                            };
                            // The cell pairs the status block with an "assessed of total" link to
                            // the image's vulnerability list, and that link is hidden when there
                            // are no findings.
                            row.Cells.Add(new AhTableCell(
                                new InfoBlock(status) { Solid = false, BlockType = type2 },
                                new A(Localization.ListTagsPage.Vulnerability.AssessedLabel(vulnerabilities.Item1.Count(v => v.AssessmentType_Id != null), vulnerabilities.Item1.Count)) { Href = ListImageVulnerabilitiesPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, tag.Tag_Name), Class = "count", Visible = vulnerabilities.Item1.Count > 0 }
                            )
                            { Class = "vulnerabilities" });
                        }
                    }

                    // "unknown" appears only when both the creator and the date are missing, and
                    // if either one exists the friendly formatter receives both.
                    if (string.IsNullOrEmpty(tag.CreatedBy_User_Name) && tag.Created_Date == null)
                        row.Cells.Add(new AhTableCell(new I("unknown")));
                    else
                        row.Cells.Add(new AhTableCell(WUtil.FormatFriendlyUserActionTime(tag.CreatedBy_User_Name, tag.Created_Date, DateTimeFormat.Full)));

                    rows.Add(row);
                }
                return rows;
            },
        };

        content.Controls.Add(
            new TitledContainer("Tags in " + this.RepositoryName, containerTable)
        );

        // Only the table shell is built here, and its rows are produced later by GetRows.
        return Task.CompletedTask;
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/docker/repositories/listtagspage.cs.css"));
    }

    /// <summary>
    /// Checks run in order: remote, then cached, and without strict versioning every other tag is
    /// "standard". With strict versioning, a tag is "semver2", then "virtual", then "informational"
    /// when it matches the feed's permitted list ignoring case, and anything left is "invalid".
    /// </summary>
    private string GetTagType(DockerRepositoryTags_Extended tag)
    {
        if (tag.IsRemote)
            return "remote";
        if ((bool)tag.Cached_Indicator)
            return "cached";
        if (!this.Feed.EnableStrictVersioning)
            return "standard";

        var dockerTag = DockerTag.Create(tag.Tag_Name, true);
        if (dockerTag.IsStrict)
            return "semver2";
        if (DockerVirtualTag.TryParse(tag.Tag_Name, out _))
            return "virtual";
        if (this.Feed.PermittedInformationalTags.Contains(tag.Tag_Name, StringComparer.OrdinalIgnoreCase))
            return "informational";

        return "invalid";
    }
}
