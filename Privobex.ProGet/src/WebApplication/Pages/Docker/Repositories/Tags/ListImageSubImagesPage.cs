/*
 * Renders the manifest-list view of a Docker tag, using the repository, tag, feed and image that
 * the base class supplies. When the manifest lists sub-images, it builds a summary table, a
 * read-only view of the raw manifest JSON, and two tables that split the list's entries into
 * platform images and attestations. Each entry links to the tag overview page, addressed by that
 * entry's digest. Page stylesheets are registered separately, with a dark-mode sheet added when
 * that mode is on.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("subimages")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class ListImageSubImagesPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.SubImages;
    protected override bool SupportsCachedImages => true;

    /// <summary>
    /// Delegates to the base class's generic tag URL builder with this page type, so callers need
    /// only the feed, repository name and tag.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => BuildTagUrl<ListImageSubImagesPage>(feedId, repositoryName, tag);

    /// <summary>
    /// All controls are built synchronously, so a completed task is returned rather than awaiting
    /// anything; Image may be null, which the null-conditional check below covers.
    /// </summary>
    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // For example, repository "app" with tag "1.0" gives the title "app:1.0 Images".
        this.Title = this.Repository.Repository_Name + ":" + this.Tag + " Images";

        // A manifest without sub-images is not a list, so only a notice is shown and no tables are
        // built.
        if(this.Image?.Manifest?.SubImages == null)
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new SimpleHtml.P("This manifest does not contain any images.")
                )
            );
            return Task.CompletedTask;
        }

        // The digest is shortened to 12 hash characters for display; the full digest is kept as
        // the tooltip.
        var listData = new StyledTable(
            new StyledTableRow("List image digest", new AhToolTip(DockerDigest.Parse(this.Image.Image_Digest, null).ToHashString(12), this.Image.Image_Digest)),
            new StyledTableRow("Schema version", this.Image.Manifest.SchemaVersion),
            new StyledTableRow("Cached", this.Image.Cached_Indicator ? "Yes" : "No"),
            new StyledTableRow("Download count", WUtil.FormatCount(this.Image.Download_Count)),
            new StyledTableRow("Published date", WUtil.FormatUtcDateTime(this.Image.Published_Date, DateTimeFormat.Full))
        );

        // Each row added below must supply exactly these five values in this order.
        var subImages = new AhTable(
            new AhTableHeaderRow(
                "Tag/Digest",
                "Size",
                "Operating System",
                "Architecture",
                "Variant"
            )
        );

        // Attestation rows supply three values: the digest link, the size and the reference type.
        var subData = new AhTable(
            new AhTableHeaderRow(
                "Tag/Digest",
                "Size",
                "Type"
            )
        );

        // Entries with a reference type are attestations and go in their own table; all others are
        // platform images with OS and architecture details.
        foreach(var subImage in this.Image.Manifest.SubImages)
        {
            // A reference type that is empty or only whitespace counts as none, so that entry goes
            // to the platform table instead.
            if(!string.IsNullOrWhiteSpace(subImage.ReferenceType))
            {
                // Size is optional in the manifest; a missing size is formatted as zero.
                subData.AddRow(
                    new SimpleHtml.A(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, subImage.Digest.ToString()), subImage.Digest.ToString()),
                    WUtil.FormatSize(subImage.Size.GetValueOrDefault()),
                    subImage.ReferenceType
                );
            }
            else
            {
                // For example, OS "windows" with OS version "10.0.17763" shows "windows
                // (10.0.17763)", and a blank version shows only "windows"; a missing variant shows
                // "-".
                subImages.AddRow(
                    new SimpleHtml.A(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, subImage.Digest.ToString()), subImage.Digest.ToString()),
                    WUtil.FormatSize(subImage.Size.GetValueOrDefault()),
                    string.IsNullOrWhiteSpace(subImage.OSVersion)
                        ? subImage.OperatingSystem
                        : subImage.OperatingSystem + " (" + subImage.OSVersion + ")",
                    subImage.Architecture,
                    subImage.Variant ?? "-"
                );
            }
        }

        // Both entry tables are added even when one of them received no rows; the editor text is
        // the manifest's raw bytes decoded as UTF-8, shown read-only at a fixed height of 170.
        content.Controls.Add(
            new TwoColumnContainer(
                new TitledContainer(
                    "Manifest List Data",
                    listData
                ),
                new TitledContainer(
                    "Raw Manifest List JSON",
                    new SimpleCodeEditor
                    {
                        ReadOnly = true,
                        DarkMode = this.IsDarkModeEnabled,
                        ShowLineNumbers = false,
                        HighlightActiveLine = true,
                        Mode = "json",
                        Text = Encoding.UTF8.GetString(this.Image.Manifest.GetRawBytes()),
                        Height = 170,
                        Classes = { "editor" }
                    }
                )
            ),
            new SimpleHtml.Div(
                new TitledContainer(
                    "Sub Images",
                    subImages
                ),
                new TitledContainer(
                    "Attestations (Build Artifacts)",
                    subData
                )
            )
        );

        return Task.CompletedTask;
    }

    protected override void AddSideBySideResources()
    {
        // The base stylesheet for this page is always included, whatever the display mode.
        IncludeClientResource(new StylesheetResource("/pages/docker/repositories/tags/listimagesubimagespage.cs.css"));

        // The dark mode stylesheet is added after the base one so its rules take precedence.
        if(this.IsDarkModeEnabled)
            IncludeClientResource(new StylesheetResource("/pages/docker/repositories/tags/listimagesubimagespage.cs.darkmode.css"));
    }
}
