/*
 * Confirms and performs deletion of the container images selected in the local containers table,
 * shown as a modal over that page. On load, a client script reads the selected row ids from the
 * parent window's table with ID "containers", shows how many there are and stores them in a hidden
 * input. On postback the ids are split and parsed into feed and image numbers. Each image the user
 * may manage in its feed is then deleted through that Docker feed, a configuration flag is
 * written, the configuration cache is invalidated and the modal closes.
 */
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Controls;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [ModalPage]
    [PageTitle("Bulk Delete Images")]
    [CanonicalUrl("/containers/bulk-delete")]
    internal sealed class BulkDeleteImagesPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeleteImagesPage>();

        protected override void CreateChildControls()
        {
            // Carries the selected row ids from the client script to the postback handler; the
            // script finds it through the ID "ids".
            var hdnPackageIds = new AhHiddenInput() { ID = "ids" };
            HeadContent.Add(
                new JavascriptBlock(
                    "$(function(){" +
                    "var ids = parent.AhTable.GetValues('containers');" +
                    "if (ids.length) {" +
                    "$('#message').html('Are you sure you want to delete ' + ids.length + ' images?');" +
                    "$('#ids').val(ids);" +
                    "}" +
                    "});"
                )
            );

            var btnDelete = new PostBackButtonLink(
                "Delete Images",
                async delegate
                {
                    // Splitting a value with no ids, or with a trailing comma, yields empty
                    // entries, which the next check skips.
                    foreach (string dataId in hdnPackageIds.Value.Split(','))
                    {
                        if (!string.IsNullOrEmpty(dataId))
                        {
                            (int feedId, int imageId, _) = parseDataId(dataId);

                            // Authorization is checked per row's feed, so ids from feeds the user
                            // cannot manage are skipped without an error.
                            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, feedId))
                            {
                                var image = DB.DockerImages_GetImageById(imageId);
                                // An id whose image no longer exists is skipped.
                                if (image != null)
                                {
                                    // A feed instance is opened and disposed separately for every
                                    // image.
                                    using (var feed = DockerFeed.GetDockerFeed(feedId))
                                        await feed.DeleteImageAsync(image.Repository_Name, image.ImageDigest);
                                }
                            }
                        }
                    }

                    await DB.Configuration_SetValueAsync("Feeds.TriggerHelmChartMetadataRebuild", true.ToString());
                    // Invalidated after the write so that later reads see the new setting rather
                    // than a cached value.
                    ProGetConfig.InvalidateCache();

                    this.CloseModalWindow(true, null, null);
                }
            );

            AhControls.Add(this.MainContent,
                hdnPackageIds,
                InfoBox.Error(
                    new H2("No images were selected.") { ID = "message" },
                    new P("This cannot be undone.")
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Splits an id built by ListLocalRepositoriesPage.GetDataId; for example, "4:12:latest"
        /// gives (4, 12, "latest"). A non-numeric first or second part makes int.Parse throw.
        /// </summary>
        private static (int FeedId, int ImageId, string TagName) parseDataId(string dataId)
        {
            // Undoes escTagPart: the backtick before a colon is dropped, then doubled backticks
            // become one.
            string unesc(string s) => s?.Replace("`:", ":")?.Replace("``", "`");

            var args = dataId.Split(':');
            return (
                int.Parse(args[0]),
                int.Parse(args[1]),
                unesc(args[2])
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/docker/listlocalrepositoriespage.cs.css")
            );
        }

    }
}
