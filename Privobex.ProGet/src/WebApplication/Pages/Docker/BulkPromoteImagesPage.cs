/*
 * Promotes a batch of container images, chosen in the parent page's table, from their source
 * registries into one target registry from inside a modal window. The first request only renders a
 * hidden "ids" input plus a script that fills it from the parent table and submits the form at
 * once. On that postback the ids are parsed, the source feeds are checked for a common feed type
 * and a compatible promotion target, and the authorized target registries are offered in a
 * drop-down. The button's handler then promotes each image and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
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
    public static string BuildUrl()
    {
        return HttpArgs.HttpArgumentProvider.BuildUrl<BulkPromoteImagesPage>();
    }

    protected override void CreateChildControls()
    {
        AhHiddenInput hidden = new AhHiddenInput { Key = "ids" };

        if (!this.IsPostBack)
        {
            // The script runs in the modal's frame, so it reads the selected values of the parent
            // window's "containers" table and posts them back as a comma-separated list.
            this.HeadContent.Add(new JavascriptBlock("$(function(){$('[name=\"ids\"]').val(parent.AhTable.GetValues('containers'));$('form').submit();});"));
            this.MainContent.Add(hidden);
            return;
        }

        // Empty entries are dropped, so a posted value of "" or "," yields no ids and shows the
        // error below.
        var ids = this.Context.Request.Form["ids"]?.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (ids == null || ids.Length == 0)
        {
            this.MainContent.Add(
                InfoBox.Error("No images selected for promotion."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        FeedType? feedType = null;
        var fromFeedIds = new HashSet<int>();
        int? toFeedId = null;

        foreach (string id in ids)
        {
            if (string.IsNullOrEmpty(id))
                continue;

            // Only the feed id matters during validation; the image parts are parsed again in the
            // button handler.
            var (feedId, imageId, _) = parseDataId(id);

            using (var fromFeed = Feed.GetFeed(feedId))
            {
                feedType ??= fromFeed.FeedType;
                // The first feed whose config has a promotion target fixes it for the batch. With
                // feed A (no target) then feed B (target 7), toFeedId stays null after A and
                // becomes 7 after B.
                toFeedId ??= fromFeed.FeedConfig?.PromoteToFeedId;

                if (feedType != fromFeed.FeedType)
                {
                    this.MainContent.Add(
                        InfoBox.Error($"All images must be of the same type (e.g. you can't promote a {feedType} package and {fromFeed.FeedType} at the same time."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                // A target of -1 in any selected feed stops the whole batch.
                if (fromFeed.FeedConfig?.PromoteToFeedId != null && fromFeed.FeedConfig.PromoteToFeedId == -1)
                {
                    this.MainContent.Add(
                        InfoBox.Error($"This image registry has disabled package promotion."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }
                // Once a target is fixed, any later feed naming a different one aborts, but feeds
                // with no target at all still pass.
                if (fromFeed.FeedConfig?.PromoteToFeedId != null && fromFeed.FeedConfig.PromoteToFeedId != toFeedId)
                {
                    this.MainContent.Add(
                        InfoBox.Error($"Some of the selected image registries use a promotion pipeline, but use a different target registry."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                fromFeedIds.Add(feedId);
            }
        }

        // Targets must be Docker feeds the user may promote into, must not hold any selected
        // image, and must match the fixed pipeline target when one exists.
        var availableFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.PromoteDockerImage, false)
            .Where(f => f.FeedType_Name == "Docker")
            .Where(f => !fromFeedIds.Contains(f.Feed_Id)) // can't promote to a feed the package is already in
            .Where(f => toFeedId == null || toFeedId == f.Feed_Id)
            .OrderBy(f => f.Feed_Name)
            .ToList();
        if (availableFeeds.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error(new P($"Based on the selected images, there are no available {feedType} registries you can promote to."),
                              new P("You can't promote to any of the registries that the selected packages are currently in, and you need to have permission to promote to other registries.")),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        var ddlToFeed = new Select(availableFeeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));
        var txtComments = new AhTextArea { Placeholder = "No comments", Rows = 3 };

        var button = new PostBackButtonLink(
            "Promote Images",
            async () =>
            {
                // A fixed pipeline target overrides whatever the drop-down shows; otherwise the
                // drop-down value is used.
                int targetFeedId = toFeedId ?? int.Parse(ddlToFeed.SelectedValue);
                bool targetAvailable = availableFeeds.Any(f => f.Feed_Id == targetFeedId);

                foreach (string id in ids)
                {
                    if (string.IsNullOrEmpty(id))
                        continue;

                    var (feedId, imageId, imageIdOrTag) = parseDataId(id);

                    // Images whose source feed fails this authorization check are skipped
                    // silently, and the modal still closes afterwards.
                    if (targetAvailable && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackage, feedId))
                    {
                        using(var fromFeed = DockerFeed.GetDockerFeed(feedId))
                        using(var toFeed = DockerFeed.GetDockerFeed(targetFeedId))
                        {
                            // The repository name comes from the database record, while the image
                            // reference passed along is the third part of the data id.
                            var img = DB.DockerImages_GetImageById(imageId);
                            await fromFeed.PromoteImageAsync(img.Repository_Name, imageIdOrTag, toFeed);
                        }
                    }
                }

                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            hidden,
            new SlimFormField("Promote:", $"{ids.Length} {feedType} images"),
            new SlimFormField("To feed:", ddlToFeed),
            new SlimFormField("Comments:", txtComments),
            new ActionButtonContainer(button, new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges() { }

    private static (int FeedId, int ImageId, string ImageIdOrTag) parseDataId(string dataId)
    {
        // Reverses the escaping in this order: "`:" becomes ":" first, then "``" becomes "`".
        static string unesc(string s) => s?.Replace("`:", ":")?.Replace("``", "`");

        // A data id has the form feedId:imageId:reference; the first two parts must parse as
        // integers, or int.Parse throws.
        var components = dataId.Split(':');
        return (int.Parse(components[0]), int.Parse(components[1]), unesc(components[2]));
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/pages/docker/ListLocalRepositoriesPage.cs.css"));
    }
}
