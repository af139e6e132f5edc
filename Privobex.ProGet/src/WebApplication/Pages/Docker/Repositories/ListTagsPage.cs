/*
 * Renders one Docker repository's tags as a table that supports paging and sorting.
 * AddContentControlsAsync builds the column headers and gives row production to GetTableRows,
 * which the table calls with its paging and ordering input. GetTableRows loads the repository's
 * tags, sorts the whole list in memory, and then yields rows. The first row is a placeholder that
 * is visible only when there are no tags, followed by one row for each tag in the requested page.
 * Each tag is given a type label, and that label decides whether the name is a link, whether a
 * warning appears and what the vulnerability cell shows.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[PageTitle("Repository Tags")]
[DockerPageUrl("tags")]
[SecuredTaskRequired(SecuredTasks.Feeds_View_Advanced)]
internal sealed class ListTagsPage : DockerRepositoryPageBase
{
    protected override RepositoryHeader.RepositoryTabs RepositoryTab => RepositoryHeader.RepositoryTabs.Tags;
    protected override bool SupportsRemoteRepositories => true;

    public static string BuildUrl(FeedId feedId, string repositoryName) => BuildRepositoryUrl<ListTagsPage>(feedId, repositoryName);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        var table = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Tag") { OrderByKey = "Tag_Name" },
                new AhTableHeaderCell("Type"),
                new AhTableHeaderCell("Comments"),
                new AhTableHeaderCell("Digest") { OrderByKey = "Image_Digest" },
                new AhTableHeaderCell("Vulnerabilities") { Visible = Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) },
                new AhTableHeaderCell("Created") { OrderByKey = "Created_Date" }
            ),
            Array.Empty<AhTableRow>()
        )
        {
            // The page length of 1000 matches the default Take that GetTableRows uses when the
            // input has none.
            AllowPaging = true,
            AllowOrdering = true,
            PageLength = 1000,
            GetRowsAsync = GetTableRows
        };

        content.Controls.Add(
            new TitledContainer("Tags in " + this.RepositoryName, table)
        );

        return Task.CompletedTask;
    }

    /// <summary>
    /// The sort is applied after every tag has been fetched, so each page request loads and orders
    /// the full tag list before it skips to the requested slice.
    /// </summary>
    private async IAsyncEnumerable<AhTableRow> GetTableRows(AhTableFilter input, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var rows = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName, true)).ToList();

        if (!string.IsNullOrWhiteSpace(input.OrderBy))
        {
            switch (input.OrderBy)
            {
                case "Tag_Name":
                    // On strict-versioning feeds, names are ordered by their parsed semantic
                    // version. Otherwise they are ordered as plain strings with the default
                    // comparer.
                    rows = this.Feed.EnableStrictVersioning
                        ? (input.Descending ? rows.OrderByDescending(t => SemanticVersion2.TryParse(t.Tag_Name)) : rows.OrderBy(t => SemanticVersion2.TryParse(t.Tag_Name))).ToList()
                        : (input.Descending ? rows.OrderByDescending(t => t.Tag_Name) : rows.OrderBy(t => t.Tag_Name)).ToList();
                    break;
                case "Image_Digest":
                    // The sort key is the same 12-character hash prefix that the Digest cell
                    // displays, so the order matches the visible text.
                    rows = (input.Descending
                        ? rows.OrderByDescending(t => DockerDigest.TryParse(t.Image_Digest)?.ToHashString(1000)?[..12])
                        : rows.OrderBy(t => DockerDigest.TryParse(t.Image_Digest)?.ToHashString(1000)?[..12])).ToList();
                    break;
                case "Created_Date":
                    rows = (input.Descending ? rows.OrderByDescending(t => t.Created_Date) : rows.OrderBy(t => t.Created_Date)).ToList();
                    break;
            }
        }
        else
        {
            // When no column is chosen, the newest tags come first: the highest version on strict
            // feeds, or the latest Created_Date on other feeds.
            rows = this.Feed.EnableStrictVersioning
                ? rows.OrderByDescending(t => SemanticVersion2.TryParse(t.Tag_Name)).ToList()
                : rows.OrderByDescending(t => t.Created_Date).ToList();
        }

        // This row is always yielded first and is hidden unless the tag list is empty.
        var row = new AhTableRow(new AhTableCell(new I("There are no tags in this repository.")) { ColumnSpan = 5 })
        {
            Visible = rows.Count <= 0
        };

        yield return row;

        // A missing Skip means start at 0, and a missing Take means 1000, the same as the table's
        // page length.
        foreach (var t in rows.Skip(input.Skip ?? 0).Take(input.Take ?? 1000))
        {
            // The checks run in order: remote, then cached, then "standard" on non-strict feeds.
            // On strict feeds, a tag is "semver2" if it is strict, "virtual" if it parses as a
            // virtual tag, and "informational" if it is in the permitted list, compared without
            // case. Any other tag is "invalid". For example, a local tag named "stable" on a
            // strict feed that lists "STABLE" as permitted is labelled "informational".
            var type = t.IsRemote
                    ? "remote"
                    : t.Cached_Indicator
                    ? "cached"
                    : this.Feed.EnableStrictVersioning
                    ? DockerTag.Create(t.Tag_Name, acceptReferences: true) is { IsStrict: true }
                    ? "semver2"
                    : DockerVirtualTag.TryParse(t.Tag_Name, out var _)
                    ? "virtual"
                    : this.Feed.PermittedInformationalTags.Contains(t.Tag_Name, StringComparer.OrdinalIgnoreCase)
                    ? "informational"
                    : "invalid"
                    : "standard";

            row = new AhTableRow();
            // Virtual tags appear as plain text with no link to a tag overview.
            if (type == "virtual")
                row.Cells.Add(new AhTableCell(t.Tag_Name));
            else
                row.Cells.Add(new AhTableCell(new A(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, t.Tag_Name), t.Tag_Name)));

            if (type == "invalid")
                row.Cells.Add(new AhTableCell(new InfoBlock(type) { BlockType = InfoBlockType.Warning, Solid = false }));
            else
                row.Cells.Add(new AhTableCell(type));

            if (string.IsNullOrEmpty(t.Comments_Text))
                row.Cells.Add(new AhTableCell(new I("none")));
            else
                row.Cells.Add(new AhTableCell(t.Comments_Text));

            // Remote tags show "unknown" for the digest. Other tags use Parse rather than TryParse
            // and show the first 12 characters of the hash.
            if (t.IsRemote)
                row.Cells.Add(new AhTableCell(new I("unknown")));
            else
                row.Cells.Add(new AhTableCell(DockerDigest.Parse(t.Image_Digest, null).ToHashString(1000)[..12]));

            if (this.Feed.FeedConfig?.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) == true)
            {
                // Remote tags, virtual tags and tags without a positive image id have no scan
                // results, so their cell shows N/A.
                if (t.IsRemote || type == "virtual" || t.DockerImage_Id <= 0)
                {
                    row.Cells.Add(new AhTableCell("N/A"));
                }
                else if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                {
                    row.Cells.Add(new AhTableCell(new InfoBlock(InfoBlockType.Warning, "Hidden") { Title = "Not available on ProGet Free edition." }));
                }
                else if (this.Feed.FeedConfig?.EnableLayerScanning != true)
                {
                    row.Cells.Add(new AhTableCell(new InfoBlock(InfoBlockType.Info, "Disabled") { Title = "Layer scanning is not enabled on this feed." }));
                }
                else
                {
                    row.Cells.Add(
                        new AhTableCell(
                            new A(ListImageVulnerabilitiesPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, t.Tag_Name), (t.DockerImage_Vulnerability_Count?.ToString() ?? "0"))
                        )
                    );
                }
            }

            // The cell shows "unknown" only when both the user name and the date are missing. If
            // either one is present, it is passed to the formatter.
            if (string.IsNullOrEmpty(t.CreatedBy_User_Name) && !t.Created_Date.HasValue)
            {
                row.Cells.Add(new AhTableCell(new I("unknown")));
            }
            else
            {
                row.Cells.Add(new AhTableCell(WUtil.FormatFriendlyUserActionTime(t.CreatedBy_User_Name, t.Created_Date, DateTimeFormat.Full)));
            }

            yield return row;
        }
    }
}
