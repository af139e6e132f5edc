/*
 * Promotes a batch of selected Docker images to another registry from a modal page. On first load
 * it renders only a hidden "ids" input and a script that fills it from the parent page's table
 * selection and submits it. The postback parses each id, checks that all source feeds share one
 * feed type and a compatible promotion target, and offers the authorized destination registries.
 * The Promote button's handler parses the same ids again and promotes each image before closing
 * the modal.
 */
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.UI;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker;

[ModalPage]
[PageTitle("Bulk Promote Images")]
[CanonicalUrl("/containers/bulk-promote")]
internal sealed class BulkPromoteImagesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkPromoteImagesPage>();

    protected override void CreateChildControls()
    {
        var inputIds = new AhHiddenInput
        {
            Key = "ids"
        };

        if (!IsPostBack)
        {
            // The "containers" table selection in the parent window is copied into the hidden
            // input and posted back at once, so the real form is built only on postback.
            HeadContent.Add(new JavascriptBlock("$(function(){$('[name=\"ids\"]').val(parent.AhTable.GetValues('containers'));$('form').submit();});"));
            MainContent.Add(inputIds);
            return;
        }

        // Entries are comma-separated, and empty ones are dropped; a missing field gives null,
        // which the check below treats the same as an empty array.
        var ids = this.Context.Request.Form["ids"]?.Split([','], StringSplitOptions.RemoveEmptyEntries);
        if (ids?.Length is not > 0)
        {
            this.MainContent.Add(
                InfoBox.Error("No images selected for promotion."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        FeedType? feedType = null;

        HashSet<int> fromFeedIds = new();
        int? toFeedId = null;

        foreach (var id in ids)
        {
            if (string.IsNullOrEmpty(id))
                continue;

            var (feedId, imageId, imageName) = parseDataId(id);

            using var fd = Feed.GetFeed(feedId);

            // The first feed fixes the expected type. The target is the first non-null
            // PromoteToFeedId seen: with feeds A (none), B (7) and C (9), the target becomes 7 at
            // B and C is rejected below.
            feedType ??= fd.FeedType;
            toFeedId ??= fd.FeedConfig?.PromoteToFeedId;

            if (feedType != fd.FeedType)
            {
                this.MainContent.Add(
                    InfoBox.Error($"All images must be of the same type (e.g. you can't promote a {feedType} package and {fd.FeedType} at the same time."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // A target of -1 stops the whole batch, even when only one selected feed has it.
            if (fd.FeedConfig?.PromoteToFeedId is -1)
            {
                this.MainContent.Add(
                    InfoBox.Error("This image registry has disabled package promotion."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }
            if (fd.FeedConfig?.PromoteToFeedId is not null && fd.FeedConfig.PromoteToFeedId != toFeedId)
            {
                this.MainContent.Add(
                    InfoBox.Error("Some of the selected image registries use a promotion pipeline, but use a different target registry."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            fromFeedIds.Add(feedId);
        }

        // this filter does not include any feeds if none with permission could be obtained
        var toFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feed_PromotePackage, false)
            .Where(f => f.FeedType_Name == "Docker")
            .Where(f => !fromFeedIds.Contains(f.Feed_Id))
            .Where(f => { if (toFeedId != null) return f.Feed_Id == toFeedId; else return true; })
            .OrderBy(f => f.Feed_Name)
            .ToList();

        // Destinations are Docker feeds the user may promote to, minus every source feed, and
        // limited to the fixed target when one was found; if nothing is left, the error is shown.
        if (toFeeds.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new P($"Based on the selected images, there are no available {feedType} registries you can promote to."),
                    new P("You can't promote to any of the registries that the selected packages are currently in, and you need to have permission to promote to other registries.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        var ddlToFeed = new Select(toFeeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));

        var txtComments = new AhTextArea
        {
            Placeholder = "No comments",
            Rows = 3
        };

        // The handler is a local function, so it reuses the ids, the fixed target and the dropdown
        // from this request.
        var btnPromote = new PostBackButtonLink("Promote Images", promote);
        this.MainContent.Add(
            inputIds,
            new SlimFormField("Promote:", $"{ids.Length} {feedType} images"),
            new SlimFormField("To feed:", ddlToFeed),
            new SlimFormField("Comments:", txtComments),
            new ActionButtonContainer(btnPromote, new CloseModalButtonLink())
        );

        async Task promote()
        {
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id))
                    continue;

                var (feedId, imageId, imageName) = parseDataId(id);
                // Images in feeds the user cannot promote from are skipped without any message.
                if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_PromotePackage, feedId))
                    continue;

                using var fromFeed = DockerFeed.GetDockerFeed(feedId);
                // A fixed target takes precedence over the dropdown, which offers only that feed
                // in that case anyway.
                using var toFeed = DockerFeed.GetDockerFeed(toFeedId ?? int.Parse(ddlToFeed.SelectedValue));

                // The repository name comes from the database by image id, while the image name
                // comes from the posted id.
                var image = DB.DockerImages_GetImageById(imageId);
                await fromFeed.PromoteImageAsync(image.Repository_Name, imageName, toFeed);
            }

            this.CloseModalWindow(true);
        }
    }

    /// <summary>
    /// Left empty; permissions are checked per feed, both when listing destinations and in the
    /// promotion loop.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }

    /// <summary>
    /// Ids have the form "feedId:imageId:name", e.g. "3:42:web" gives (3, 42, "web"). In the name
    /// part, "`:" is turned back into ":" and then "``" into "`".
    /// </summary>
    private static (int feedId, int imageId, string imageName) parseDataId(string dataId)
    {
        static string? unesc(string? s) => s?.Replace("`:", ":").Replace("``", "`");
        var spl = dataId.Split(':');
        return (int.Parse(spl[0]), int.Parse(spl[1]), unesc(spl[2])!);
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/docker/listlocalrepositoriespage.cs.css"));
    }
}
