/*
 * Renders a modal for deleting tags from a local Docker repository, identified by the RepositoryId
 * query value, with optional preselected tags from InitialTags. If the repository is missing or
 * not local, or the user lacks the image-manage task on its feed, the modal closes instead.
 * Otherwise it lists the repository's non-cached tags and offers an option to also delete images.
 * The Delete button opens a feed again, deletes the selected tags and closes the modal, pointing
 * the parent at the repository overview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage]
    [PageTitle("Delete Tags")]
    [CanonicalUrl("/docker-pages/tags/delete")]
    internal sealed class DeleteTagsPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int RepositoryId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string[] InitialTags { get; set; }

        /// <summary>
        /// tags is optional; when null, only the repository ID is passed and the page falls back to
        /// an empty initial selection.
        /// </summary>
        public static string BuildUrl(int repositoryId, string[] tags = null)
        {
            return HttpArgumentProvider.BuildUrl<DeleteTagsPage>(Arg(nameof(RepositoryId), repositoryId), Arg(nameof(InitialTags), tags));
        }

        protected override async Task CreateChildControlsAsync()
        {
            var repository = DB.DockerImages_GetRepository(this.RepositoryId);
            // Null is checked first so the IsLocal and Feed_Id reads never touch a null
            // repository; every failing case closes the modal and renders nothing.
            if (repository == null || !repository.IsLocal || !UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.DockerImageManage, repository.Feed_Id)))
            {
                this.CloseModalWindow();
                return;
            }

            List<Data.Tables.DockerRepositoryTags_Extended> tags;
            using (var feed = DockerFeed.GetDockerFeed(repository.Feed_Id))
            {
                // Cached tags are excluded because only local content may be deleted; with strict
                // versioning on, virtual tags are also removed, so only concrete tags can be
                // picked.
                tags = (await feed.GetRepositoryTagsAsync(repository.Repository_Name, queryConnectors: false))
                    .Where(t => !t.Cached_Indicator && (!feed.EnableStrictVersioning || !DockerVirtualTag.TryParse(t.Tag_Name, out var _)))
                    .ToList();
            }

            // This also covers repositories whose only tags were removed by the filter above.
            if (tags.Count == 0)
            {
                this.MainContent.Add(InfoBox.Error("No images have been added to this repository, so there's nothing to delete."));
                return;
            }

            // Choices come from the filtered list, and creating tags is disabled, so the selection
            // can only name existing deletable tags.
            var txtTags = new TagTextBox(tags.Select(t => t.Tag_Name), this.InitialTags ?? Enumerable.Empty<string>())
            {
                Required = true,
                AllowTagCreation = false
            };

            var chkDeleteImage = new AhCheckboxInput
            {
                LabelText = "Delete images associated with tags"
            };

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Tags",
                ClickAsync = async () =>
                {
                    // A fresh feed is opened because the one used to load the tags was disposed
                    // when CreateChildControlsAsync left its using block.
                    using var feed = DockerFeed.GetDockerFeed(repository.Feed_Id);
                    await feed.DeleteTagsAsync(repository.Repository_Name, txtTags.SelectedTags, chkDeleteImage.Checked);

                    // The Helm flag is raised after deletion because removed tags can unlink Helm
                    // charts, as the warning below explains.
                    ProGetConfig.Feeds.TriggerHelmChartMetadataRebuild = true;
                    this.CloseModalWindow(RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name));
                }
            };


            // The Helm warning is only visible when at least one tag has HelmChartCount above
            // zero, and it lists those tag names joined by commas.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "Deleting a Tag cannot be undone, and untagged images may be deleted by a retention policy."),
                new InfoBox(InfoBoxType.Warning, new object[]
                {
                    new H2("Tags Associated With Helm Charts"),
                    new P("This image has tags associated with helm charts.  Removing an associated tag will unlink it from the associated helm charts."),
                    new P("Tags linked to charts: " + string.Join(',', tags.Where(t => t.HelmChartCount > 0).Select(t => t.Tag_Name)))
                }) { Visible = tags.Any(t => t.HelmChartCount > 0) },
                new SlimFormField("Repository:", repository.Repository_Name),
                new SlimFormField("Tags:", txtTags),
                new SlimFormField("Options:", chkDeleteImage) { HelpText = "Images may have multiple tags, and when selecting the \"Delete Images\" option, those tags will also be deleted. Untagged images are basically unusable (they're accessible only by their digest), and may automatically deleted by retention policies." },
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );

        }

        /// <summary>
        /// Left empty; the feed-scoped permission check happens at the start of
        /// CreateChildControlsAsync, where a failure closes the modal.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
