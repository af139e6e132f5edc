/*
 * Renders the overview tab for one Docker tag, including tags that exist only on a connector. It
 * builds its content top to bottom. First comes at most one status banner chosen by where the
 * image lives: local, remote, or cached. Next is either an explanation of fat manifests or a
 * vulnerability summary, then tabbed pull instructions. Last, for images that are not remote, it
 * lists other tags that point to the same image digest. Feed, Image, Tag and RepositoryName come
 * from DockerTagPageBase, which has already resolved them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.DependencyFilters;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Login;
using Privobex.ProGet.WebApplication.Controls.Packages;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.TextHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [DockerPageUrl("overview"), SecuredTaskRequired(ProGetSecuredTask.PullPackages)]
    internal sealed class TagOverviewPage : DockerTagPageBase
    {
        protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Overview;
        /// <summary>
        /// Lets the base page serve remote, uncached images on this tab, which is why the code
        /// below handles IsRemote.
        /// </summary>
        protected override bool SupportsRemoteImages => true;

        public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => DockerTagPageBase.BuildTagUrl<TagOverviewPage>(feedId, repositoryName, tag);

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.Image.Repository_Name + ":" + this.Tag + " Image";

            // Local, remote and cached are tested in that order, so an image gets at most one of
            // these banners.
            if (this.Image.IsLocal)
            {
                // Warns only under strict versioning, when the tag is neither semver2 nor a
                // permitted informational tag (compared case-insensitively). For example, "1.2.3"
                // parses and gets no warning; "latest" gets one unless it appears in
                // PermittedInformationalTags.
                if (this.Feed.EnableStrictVersioning && SemanticVersion2.TryParse(this.Tag) == null && !this.Feed.PermittedInformationalTags.Contains(this.Tag, StringComparer.OrdinalIgnoreCase))
                {
                    content.Controls.Add(
                        new InfoBox(InfoBoxType.Warning,
                            new H2("Invalid Tag"),
                            new P(
                                "This feed requires semver2-compatible versions; this tag is not properly formatted, or a permitted informational tag. You will ",
                                "still be able to pull images using this tag. Consider deleting this tag."
                            )
                        )
                    );
                }
            }
            else if (this.Image.IsRemote)
            {
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Information,
                        new H2("Remote Container Image"),
                        new P("This container image exists on a connector feed, and is not cached in this feed. There won't be much information available as a result.")
                    )
                );
            }
            else if (this.Image.Cached_Indicator)
            {
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Information,
                        new H2("Cached Container Image"),
                        new P(
                            "This container image exists on a connector feed, but it's metadata and images have been cached on this feed. ",
                            "To remove this image from the cache, Delete the tag and its associated images."
                        )
                    )
                );
            }

            // A null manifest counts as not fat, so the vulnerability branch can still run.
            if ((this.Image.Manifest?.IsFatManifest).GetValueOrDefault())
            {
                content.Controls.Add(
                    new InfoBox(InfoBoxType.Information,
                        new H2("\"Fat Manifest\" Image"),
                        new P(
                            "A Docker \"fat manifest\" image is \"virtual\" image that acts as a pointer to ",
                            new A(
                                ListImageSubImagesPage.BuildUrl(this.FeedId, this.RepositoryName, this.Tag),
                                "other, architecture-specific images"
                            ),
                            ". It contains no layers (or packages) of its own, but the Docker client will use it to determine which \"real\" " +
                            "image to pull, based on the host's architecture."
                        )
                    )
                );
            }
            else if (this.Feed.SupportsVulnerabilities && this.Feed.FeedConfig.VulnerabilitiesEnabled && this.Feed.FeedConfig.EnableLayerScanning)
            {
                // Reached only for images that are not fat manifests and only when the feed
                // supports vulnerabilities and has both vulnerability checks and layer scanning
                // enabled.
                var vulnerabilities = await this.Feed.GetImageVulnerabilitiesAsync(this.Image.DockerImage_Id);

                if (vulnerabilities.Item1.Count > 0)
                {
                    // Exactly one banner is shown, in priority order. Any unassessed vulnerability
                    // wins; otherwise any "E" severity gives an error; otherwise all "N" gives the
                    // assessed notice; any other mix gives a general warning. For example, ["N",
                    // "E"], all assessed, shows the error.
                    if (vulnerabilities.Item1.Any(v => v.PgvdAssessments_Id == null))
                    {
                        content.Controls.Add(
                            new InfoBox(InfoBoxType.Warning, "This image has unassessed security vulnerabilities.")
                        );
                    }
                    else if (vulnerabilities.Item1.Any(v => v.Severity_Code == "E"))
                    {
                        content.Controls.Add(
                            new InfoBox(InfoBoxType.Error, "This image has severe security vulnerabilities.")
                        );
                    }
                    else if (vulnerabilities.Item1.All(v => v.Severity_Code == "N"))
                    {
                        content.Controls.Add(
                            new InfoBox(InfoBoxType.Information, "All vulnerabilities for this image have been assessed.")
                        );
                    }
                    else
                    {
                        content.Controls.Add(
                            new InfoBox(InfoBoxType.Warning, "This image has security vulnerabilities.")
                        );
                    }
                }
                else
                {
                    // An empty vulnerability list is the only case that shows the success banner.
                    content.Controls.Add(
                        new InfoBox(InfoBoxType.Success, "No security vulnerabilities were found in this image.")
                    );
                }
            }

            // Each instruction becomes its own tab, and each tab carries a link to this feed's
            // configuration help.
            var instructions = FeedUrlProvider.GetDockerTagInstallInstructions(this.Feed, this.RepositoryName, this.Tag);

            content.Controls.Add(
                new TitledContainer("Usage Instructions", 
                    new TabbedContainer(
                        instructions.Select(ii => 
                            new TabbedContent(ii.Name,
                                new Div(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId), "configuration help")) { Style = "float: right" },
                                new UsageInstruction(ii.Instruction)
                            )
                        )
                    )
                )
            );

            // Remote images have no local tag list to compare against, so the alternative-tags
            // section is skipped.
            if (!this.Image.IsRemote)
            {
                // Keeps tags other than the current one (compared case-insensitively) whose digest
                // equals this image's. For example, viewing "1.0" with "latest" on the same digest
                // and "1.1" on another lists only "latest".
                var tags = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName))
                    .Where(tag => !string.Equals(tag.Tag_Name, this.Tag, StringComparison.OrdinalIgnoreCase))
                    .Where(tag => tag.Image_Digest == this.Image.Image_Digest)
                    .Select(tag => tag.Tag_Name)
                    .ToList();

                // Nothing is rendered when no other tag shares the digest.
                if (tags.Count > 0)
                {
                    content.Controls.Add(
                        new P("Note that you can use the following alternative tags to refer to this image:"),
                        new Ul(
                            tags.Select(t => new Li(t))
                        )
                    );
                }
            }
        }
    }
}
