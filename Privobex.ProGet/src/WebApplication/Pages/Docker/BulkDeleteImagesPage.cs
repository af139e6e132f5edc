/*
 * Shows a modal confirmation for deleting the container images selected in the parent page's
 * table, then deletes them on postback. Script in the head copies the selected row ids from the
 * parent's "containers" table into a hidden input and writes their count into the message. The
 * delete button's handler splits that value on commas, decodes each id, checks delete rights per
 * feed, and deletes the image by repository name and digest. Afterwards it sets a configuration
 * value, clears the config cache and closes the modal with a true result.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker;

[ModalPage]
[PageTitle("Bulk Delete Images")]
[CanonicalUrl("/containers/bulk-delete")]
internal sealed class BulkDeleteImagesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeleteImagesPage>();

    protected override void CreateChildControls()
    {
        // Filled only by the head script; the postback handler reads its value.
        var hdnPackageIds = new AhHiddenInput { ID = "ids" };

        this.HeadContent.Add(
            new JavascriptBlock("""
$(function(){
    var ids = parent.AhTable.GetValues('containers');
    if (ids.length) {
        $('#message').html('Are you sure you want to delete ' + ids.length + ' images?');
        $('#ids').val(ids);
    }
});
""")
        );

        var btnDelete = new PostBackButtonLink(
            "Delete Images",
            async () =>
            {
                // An entry that fails the feed authorization check, or whose image is not found,
                // is skipped without an error, so the rest of the selection is still processed.
                foreach (var dataId in hdnPackageIds.Value.Split(','))
                {
                    if (!string.IsNullOrEmpty(dataId))
                    {
                        var (feedId, packageVersionId, tagName) = parseDataId(dataId);
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, feedId: feedId))
                        {
                            var tag = DB.DockerImages_GetImageById(packageVersionId);
                            if (tag != null)
                            {
                                // A feed is opened and disposed for each image inside the loop.
                                using var feed = DockerFeed.GetDockerFeed(feedId);
                                await feed.DeleteImageAsync(tag.Repository_Name, tag.ImageDigest);
                            }
                        }
                    }
                }

                // Runs after the loop even when nothing was deleted; the cache is invalidated next
                // so later reads see the new value.
                await DB.Configuration_SetValueAsync("Feeds.TriggerHelmChartMetadataRebuild", true.ToString());
                ProGetConfig.InvalidateCache();
                base.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            hdnPackageIds,
            InfoBox.Error(
                new H2("No images were selected.") { ID = "message" },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
    private static (int feedId, int packageVersionId, string tag) parseDataId(string dataId)
    {
        // Reverses ListLocalRepositoriesPage.Escape, turning "`:" back into ":" and "``" back into
        // "`".
        static string? unesc(string? s) => s?.Replace("`:", ":")?.Replace("``", "`");

        // Expects the "feedId:imageId:tag" form built by EncodeDataId; a non-numeric id makes
        // int.Parse throw.
        var parts = dataId.Split(':');
        return (
            int.Parse(parts[0]),
            int.Parse(parts[1]),
            unesc(parts[2])!
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/pages/docker/listlocalrepositoriespage.cs.css"));
    }
}
