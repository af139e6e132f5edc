/*
 * Shows the child images listed in a tag's manifest as a table, or an information box when the
 * manifest has no sub-image list. The page does no awaiting, so it returns a completed task.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

#nullable enable
namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("subimages")]
[SecuredTaskRequired(ProGetSecuredTask.ViewPackages)]
internal sealed class ListImageSubImagesPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.SubImages;
    protected override bool SupportsCachedImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
        => BuildTagUrl<ListImageSubImagesPage>(feedId, repositoryName, tag);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Repository.Repository_Name + ":" + this.Tag + " Images";

        // The null-conditional chain sends a missing image, a missing manifest or a null sub-image
        // list to the same message.
        if (this.Image?.Manifest?.SubImages == null)
        {
            content.Controls.Add(new InfoBox(InfoBoxType.Information, new P("This manifest does not contain any images.")));
            return Task.CompletedTask;
        }

        // Each digest links to the tag overview page, with the digest passed where a tag name
        // would go. A missing size is shown as zero. A non-blank OS version is added in
        // parentheses, as in "windows (10.0.17763)", and a null variant shows as "-".
        var table = new AhTable(
            new AhTableHeaderRow("Tag/Digest", "Size", "Operating System", "Architecture", "Variant"),
            from image in this.Image.Manifest.SubImages
            select new AhTableRow(
                new A(TagOverviewPage.BuildUrl(this.FeedId, this.RepositoryName, image.Digest.ToString()), image.Digest.ToString()),
                WUtil.FormatSize(image.Size.GetValueOrDefault()),
                string.IsNullOrWhiteSpace(image.OSVersion) ? image.OperatingSystem : image.OperatingSystem + " (" + image.OSVersion + ")",
                image.Architecture,
                image.Variant ?? "-"
            )
        );

        content.Controls.Add(table);
        return Task.CompletedTask;
    }
}
