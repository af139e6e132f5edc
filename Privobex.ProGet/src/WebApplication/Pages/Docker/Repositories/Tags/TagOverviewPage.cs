/*
 * Builds the overview tab for one Docker image tag inside the content container supplied by the
 * base page. It uses the inherited Feed, Image, Tag, RepositoryName and SingleSubImage members.
 * Local images get a tag-format check under strict versioning, while remote and cached images get
 * an explanatory note. A vulnerability summary follows when the image is not a multi-architecture
 * manifest or resolves to a single sub-image. Then come usage instructions, with one tab per
 * install method, and finally other tags sharing the same digest, which are skipped for remote
 * images.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("overview")]
[SecuredTaskRequired(ProGetSecuredTask.Feed_View)]
internal sealed class TagOverviewPage : DockerTagPageBase
{
    /// <summary>
    /// This selects the Overview tab in the repository header.
    /// </summary>
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Overview;
    /// <summary>
    /// This page accepts remote images, which are not cached in this feed. The content below
    /// handles them by showing a note and skipping the tag lookup.
    /// </summary>
    protected override bool SupportsRemoteImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => DockerTagPageBase.BuildTagUrl<TagOverviewPage>(feedId, repositoryName, tag);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        // Example: repository "library/nginx" and tag "1.25" give the title "library/nginx:1.25
        // Image".
        this.Title = this.Image.Repository_Name + ":" + this.Tag + " Image";

        if (this.Image.IsLocal)
        {
            // A tag passes if it is a digest reference, parses as semver2, or is in the feed's
            // permitted list, with case-insensitive comparison. Example: "1.2.3" and "sha256:…"
            // pass, while "latest" fails unless it is permitted.
            if (this.Feed.EnableStrictVersioning
                && !this.Tag.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                && SemanticVersion2.TryParse(this.Tag) == null
                && !this.Feed.PermittedInformationalTags.Contains(this.Tag, StringComparer.OrdinalIgnoreCase)
            )
            {
                content.Controls.Add(new InfoBox(
                    InfoBoxType.Warning,
                    new H2("Invalid Tag"),
                    new P("This feed requires semver2-compatible versions; this tag is not properly formatted, or a permitted informational tag. You will ", "still be able to pull images using this tag. Consider deleting this tag.")
                ));
            }
        }
        else if (this.Image.IsRemote)
        {
            // The conditions form an else-if chain, so at most one of the local, remote and cached
            // branches runs. The cached note is considered only when the image is neither local
            // nor remote.
            content.Controls.Add(new InfoBox(
                InfoBoxType.Information,
                new H2("Remote Container Image"),
                new P("This container image exists on a connector feed, and is not cached in this feed. There won't be much information available as a result.")
            ));
        }
        else if (this.Image.Cached_Indicator)
        {
            content.Controls.Add(new InfoBox(
                InfoBoxType.Information,
                new H2("Cached Container Image"),
                new P("This container image exists on a connector feed, but it's metadata and images have been cached on this feed. ", "To remove this image from the cache, Delete the tag and its associated images.")
            ));
        }

        // vulnerabilities (only if it's a single architecture image)
        if ((this.Image.Manifest?.IsFatManifest != true || this.SingleSubImage != null))
        {
            // Scanning results are shown only when the feed has the vulnerability feature and
            // layer scanning is enabled. Otherwise no vulnerability box appears at all.
            if (this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) && this.Feed.FeedConfig.EnableLayerScanning)
            {
                // The resolved sub-image is scanned when one exists, otherwise the image itself.
                // The results are materialized once for the checks below.
                var vulnerabilities = ProGet.Vulnerabilities.VulnerabilityMan.EnumerateVulnerabilitiesForImage(this.SingleSubImage?.DockerImage_Id ?? this.Image.DockerImage_Id).ToList();
                if (vulnerabilities.Count > 0)
                {
                    // The first matching rule wins. Any unassessed entry gives an error. Otherwise
                    // any "C" or "H" severity gives an error. Otherwise any code other than "N"
                    // gives a warning. When every entry is "N", no box is added. An empty list
                    // produces the success box instead.
                    if (vulnerabilities.Any(v => v.GlobalAssessmentId == null))
                    {
                        content.Controls.Add(new InfoBox(InfoBoxType.Error, "This image has unassessed security vulnerabilities."));
                    }
                    else if (vulnerabilities.Any(v => v.GlobalSeverityCode is "C" or "H"))
                    {
                        content.Controls.Add(new InfoBox(InfoBoxType.Error, "This image has severe security vulnerabilities."));
                    }
                    else if (!vulnerabilities.All(v => v.GlobalSeverityCode == "N"))
                    {
                        content.Controls.Add(new InfoBox(InfoBoxType.Warning, "This image has security vulnerabilities."));
                    }
                }
                else
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Success, "No security vulnerabilities were found in this image."));
                }
            }
        }

        // Each returned instruction becomes a tab named after it. Every tab also carries a link to
        // the feed's usage-instructions modal.
        var dockerUsages = FeedWebAss.GetDockerTagInstallInstructions(this.Feed, this.RepositoryName, this.Tag);

        content.Controls.Add(new TitledContainer(
            "Usage Instructions",
            new TabbedContainer(
                dockerUsages.Select(
                    ii => new TabbedContent(
                        ii.Name,
                        new Div(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId), "configuration help")) { Style = "float: right" },
                        new UsageInstruction(ii.Instruction)
                    )
                )
            )
        ));

        if (!this.Image.IsRemote)
        {
            // Alternative tags are other tags in the same repository whose digest matches this
            // image, excluding the current tag case-insensitively. Example: if "1.2" and "latest"
            // share a digest, viewing "1.2" lists "latest".
            var alternativeTags = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName))
                .Where(tag => !string.Equals(tag.Tag_Name, this.Tag, StringComparison.OrdinalIgnoreCase))
                .Where(tag => tag.Image_Digest == this.Image.Image_Digest)
                .Select(tag => tag.Tag_Name)
                .ToList();
            // The note and list are added only when at least one alternative exists.
            if (alternativeTags.Count > 0)
            {
                AhControls.Add(
                    content.Controls,
                    new P("Note that you can use the following alternative tags to refer to this image:"),
                    new Ul(alternativeTags.Select(t => new Li(t)))
                );
            }
        }
    }
}
