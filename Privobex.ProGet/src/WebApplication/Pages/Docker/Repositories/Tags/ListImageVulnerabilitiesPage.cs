/*
 * Renders the vulnerabilities tab for a Docker image tag, with an optional bulk-assess mode. The
 * table pulls its rows through a delegate, either for the single sub-image or for the image. A
 * free or invalid license limits the rows to the first one and adds a warning box. Bulk mode comes
 * from the BulkEdit query argument and only takes effect when the user may also assess scan
 * results. The two BuildUrl overloads make the "bulk edit" link that turns the mode on and the
 * "Exit bulk edit" button that turns it off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("vulnerabilities")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class ListImageVulnerabilitiesPage : DockerTagPageBase
{
    /// <summary>
    /// Optional, so a URL without the argument gives false, which is normal view mode.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Vulnerabilities;
    protected override bool SupportsCachedImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => BuildTagUrl<ListImageVulnerabilitiesPage>(feedId, repositoryName, tag);
    /// <summary>
    /// With bulkAssess false, this returns the same URL as the three-argument overload.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string repositoryName, string tag, bool bulkAssess) => BuildTagUrl<ListImageVulnerabilitiesPage>(feedId, repositoryName, tag) + (bulkAssess ? $"?{nameof(BulkEdit)}=True" : string.Empty);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Repository.Repository_Name + ":" + this.Tag + " Vulnerabilities";
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

        var authorizedForAssessing = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssessContainerScanResults);
        var authorizedForDetaching = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddContainerScanResults);

        // The delegate is handed to the table rather than run here. Like the packages page, it
        // prefers the single sub-image's id over the image's id.
        var vulnerabilities = new AhVulnerabilitiesTable(() =>
        {
            IEnumerable<ProGetVulnerability> vuls;
            vuls = VulnerabilityMan.EnumerateVulnerabilitiesForImage(this.SingleSubImage?.DockerImage_Id ?? this.Image.DockerImage_Id);

            // Only the first vulnerability is shown under a free or invalid license, which the
            // warning box below explains to the user.
            if (Licensing.LicensingInformation.IsFreeEditionOrInvalid)
                vuls = vuls.Take(1);

            return vuls;
        })
        {
            // Row selection uses the same condition as the bulk banner's visibility, so checkboxes
            // never appear without the buttons that act on them.
            AllowSelecting = this.BulkEdit && authorizedForAssessing
        };

        if (Licensing.LicensingInformation.IsFreeEditionOrInvalid)
        {
            content.Controls.Add(
                new CuteInfoBox(
                    "ProGet Free Does Not Support Container Vulnerabilities",
                    "This page would normally display all the vulnerabilities detected in your container image. However, this feature requires\n"
                    + "a paid license, so only the first vulnerability will be displayed.",
                    "no-good.svg"
                )
                {
                    BoxType = InfoBoxType.Warning
                }
            );
        }

        // The tag may be a digest. If it parses, the heading reads "repo - " and a 12-length hash
        // string from ToHashString. If it does not, the heading reads "repo:tag".
        var digest = DockerDigest.TryParse(this.Tag);

        content.Controls.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new SimpleHtml.P("Bulk Assess Mode is currently enabled, which allows you to assess or delete multiple vulnerabilities by selecting them and using one of the buttons below"),
                new ActionButtonContainer(
                    new BulkEditButtonLink(
                        BulkEditVulnerabilitiesPage.BuildUrl("assess"),
                        "Assess selected",
                        vulnerabilities
                    ) { Color = ButtonColor.Red, Solid = true },
                    new ButtonLink(BuildUrl(this.FeedId, this.RepositoryName, this.Tag), "Exit bulk edit") { Solid = false, Color = ButtonColor.Blue }
                )
            ) { Visible = this.BulkEdit && authorizedForAssessing },
            new TitledContainer(
                new TitledContainerHeading(
                    "Vulnerabilities in " + this.RepositoryName + (digest == null ? ":" : " - ") + (digest?.ToHashString(12) ?? this.Tag),
                    new SimpleHtml.Span(
                        new SimpleHtml.A(BuildUrl(this.FeedId, this.RepositoryName, this.Tag, bulkAssess: true), "bulk edit")
                    ) { Visible = !this.BulkEdit && authorizedForAssessing }
                ),
                vulnerabilities
            )
        );

        // Nothing here is awaited, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
