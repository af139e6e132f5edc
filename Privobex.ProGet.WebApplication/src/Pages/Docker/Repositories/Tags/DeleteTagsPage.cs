/*
 * Shows a modal form for deleting tags from a local Docker repository, and optionally the images
 * behind them. Loading closes the modal when the repository is missing, not local, or the user
 * lacks Delete on its feed. It then lists the repository's deletable tags in a picker and warns
 * when any of them are linked to Helm charts. On post-back the delete button opens the feed again,
 * deletes the chosen tags and returns to the repository overview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[ModalPage, PageTitle("Delete Tags"), CanonicalUrl("/docker-pages/tags/delete")]
internal sealed class DeleteTagsPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int RepositoryId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string[] InitialTags { get; set; }

    /// <summary>
    /// Tags may be null, in which case the picker starts with nothing selected.
    /// </summary>
    public static string BuildUrl(int repositoryId, string[] tags = null) => HttpArgumentProvider.BuildUrl<DeleteTagsPage>(Arg(nameof(RepositoryId), repositoryId), Arg(nameof(InitialTags), tags));

    protected override async Task CreateChildControlsAsync()
    {
        var repo = DB.DockerImages_GetRepository(this.RepositoryId);

        if (repo == null || !repo.IsLocal || !UserContext.Current.CanPerformTask((ProGetSecuredTask.Delete, repo.Feed_Id)))
        {
            this.CloseModalWindow(true);
            return;
        }

        List<DockerRepositoryTags_Extended> tags;
        using (var feed = DockerFeed.GetDockerFeed(repo.Feed_Id))
        {
            // Cached tags are never offered, and under strict versioning neither is any tag that
            // DockerVirtualTag.TryParse accepts.
            tags = (await feed.GetRepositoryTagsAsync(repo.Repository_Name))
                .Where(t => !t.Cached_Indicator && (!feed.EnableStrictVersioning || !DockerVirtualTag.TryParse(t.Tag_Name, out _)))
                .ToList();
        }

        // Stops here when the filter leaves nothing, so the form is never shown with an empty
        // picker.
        if (tags.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error("No images have been added to this repository, so there's nothing to delete.")
            );
            return;
        }

        // Only names from the filtered list can be chosen, so a deletion is limited to the tags
        // shown.
        var txtTags = new TagTextBox(tags.Select(t => t.Tag_Name), this.InitialTags ?? Enumerable.Empty<string>())
        {
            Required = true,
            AllowTagCreation = false
        };
        var chkDeleteImage = new AhCheckboxInput { LabelText = "Delete images associated with tags" };

        var cmdDelete = new PostBackButtonLink
        {
            InnerText = "Delete Tags",
            ClickAsync = async () =>
            {
                // The feed opened during page load was already disposed when its using block
                // ended, so the click handler opens its own.
                using var feed = DockerFeed.GetDockerFeed(repo.Feed_Id);
                await feed.DeleteTagsAsync(repo.Repository_Name, txtTags.SelectedTags, chkDeleteImage.Checked);

                // Deleted tags may be linked to Helm charts, as the warning below says, so a
                // rebuild of chart metadata is flagged.
                ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = true;

                this.CloseModalWindow(RepositoryOverviewPage.BuildUrl(repo.Feed_Id, repo.Repository_Name));
            }
        };

        // The Helm warning is visible only when some tag has a HelmChartCount above zero, with
        // null counted as zero; the same test builds its comma-joined list of names.
        AhControls.Add(this.MainContent,
            new InfoBox(InfoBoxType.Warning, "Deleting a Tag cannot be undone, and untagged images may be deleted by a retention policy."),
            new InfoBox(InfoBoxType.Warning, new H2("Tags Associated With Helm Charts"), new P("This image has tags associated with helm charts.  Removing an associated tag will unlink it from the associated helm charts."), new P($"Tags linked to charts: {String.Join(',', tags.Where(t => (t.HelmChartCount ?? 0) > 0).Select(t => t.Tag_Name))}")) { Visible = tags.Any(t => (t.HelmChartCount ?? 0) > 0) },
            new SlimFormField("Repository:", repo.Repository_Name),
            new SlimFormField("Tags:", txtTags),
            new SlimFormField("Options:", chkDeleteImage)
            {
                HelpText = "Images may have multiple tags, and when selecting the \"Delete Images\" option, those tags will also be deleted. Untagged images are basically unusable (they're accessible only by their digest), and may automatically deleted by retention policies."
            },
            new ActionButtonContainer(cmdDelete, new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
