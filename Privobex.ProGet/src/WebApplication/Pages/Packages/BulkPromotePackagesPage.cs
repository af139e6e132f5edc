/*
 * A modal page that promotes several selected packages to one target feed in a single action. On
 * the first request it only emits a script that copies the parent window's selected package ids
 * into a hidden field and submits the form, so all real work happens on the postback. The posted
 * ids are parsed into a feed id and package parts, and every source feed must share one feed type,
 * allow promotion and agree on any promotion target. Any mismatch shows an error with a close
 * button. Otherwise the user picks a permitted target feed, and the save button promotes each
 * package in turn before closing the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[PageTitle("Bulk Promote Packages")]
[CanonicalUrl("/packages/bulk-promote")]
internal sealed class BulkPromotePackagesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkPromotePackagesPage>();

    protected override void CreateChildControls()
    {
        // The same hidden input is added on the first request and on the postback, so the "ids"
        // value is posted back and read again.
        var hIds = new AhHiddenInput();
        ((ISimplePostControl)hIds).Key = "ids";

        if (!this.IsPostBack)
        {
            // Reads the selected values of the parent's 'packages' table and submits at once,
            // which makes the next request a postback carrying those ids.
            this.HeadContent.Add(new JavascriptBlock("$(function(){$('[name=\"ids\"]').val(parent.AhTable.GetValues('packages'));$('form').submit();});"));
            this.MainContent.Add(hIds);
            return;
        }

        // Empty entries between commas are dropped. An entry with fewer than four colon-separated
        // parts, or a non-numeric first part, makes parseDataId throw.
        var ids = this.Context.Request.Form["ids"]?.Split([','], StringSplitOptions.RemoveEmptyEntries)
            .Select(parseDataId)
            .ToList();

        // Matches both a missing form field (ids is null) and an empty list, because a null Count
        // never matches "> 0".
        if (ids?.Count is not > 0)
        {
            this.MainContent.Add(InfoBox.Error("No packages selected for promotion."), new ActionButtonContainer(new CloseModalButtonLink()));
            return;
        }

        FeedType? targetType = null;
        var fromFeedIds = new HashSet<int>();
        int? toFeedId = null;

        // The first feed fixes the expected type. toFeedId stays null until some feed has a
        // PromoteToFeedId, so feeds with targets null, 5 and null end with toFeedId 5.
        foreach (var (feedId, _) in ids)
        {
            var feed = Feed.GetFeed(feedId!.Value);
            targetType ??= feed.FeedType;
            toFeedId ??= feed.FeedConfig?.PromoteToFeedId;

            if (targetType != feed.FeedType)
            {
                this.MainContent.Add(InfoBox.Error($"All packages must be of the same type (e.g. you can't promote a {targetType} package and {feed.FeedType} at the same time."), new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // A PromoteToFeedId of -1 is rejected with the disabled-promotion message before it
            // can be used as a target.
            if (feed.FeedConfig?.PromoteToFeedId is -1)
            {
                this.MainContent.Add(InfoBox.Error("Some of the selected package feeds have disabled package promotion."), new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // Feeds with no target pass this check. A later feed whose target differs from the
            // first one recorded fails it, for example 5 then 8.
            if (feed.FeedConfig?.PromoteToFeedId is not null && feed.FeedConfig.PromoteToFeedId != toFeedId)
            {
                this.MainContent.Add(InfoBox.Error("Some of the selected package feeds use a promotion pipeline, but use a different target feed."), new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            fromFeedIds.Add(feedId!.Value);
        }

        // Candidates are feeds the user may promote to, of the same type, not one of the source
        // feeds, and limited to the pipeline target when one was found.
        var feeds = (from f in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.FeedPromote)
                     where f.FeedType_Name == Data.Domains.FeedTypes.FromFeedType(targetType!.Value)
                     where !fromFeedIds.Contains(f.Feed_Id)
                     where toFeedId is null || f.Feed_Id == toFeedId
                     orderby f.Feed_Name
                     select f).ToList();

        if (feeds.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new P($"Based on the selected packages, there are no available {targetType} feeds you can promote to."),
                    new P("You can't promote to any of the feeds that the selected packages are currently in, and you need to have permission to promote to other feeds.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())

            );
            return;
        }

        // Each option shows the feed name and carries the feed id as a string, which is parsed
        // back when saving and validating.
        var ddlToFeed = new Select(feeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));

        var txtComments = new AhTextArea
        {
            Placeholder = "No comments",
            Rows = 3
        };

        var btnSave = new PostBackButtonLink(
            "Promote Packages",
            async () =>
            {
                // A package is skipped silently when the user lacks FeedView on its source feed.
                foreach (var id in ids)
                {
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, id.FeedId))
                    {
                        using var fromFeed = Feed.GetFeed(id.FeedId!.Value);
                        // A pipeline target takes precedence over the dropdown choice. With a
                        // pipeline target, the dropdown can only list that feed anyway.
                        using var toFeed = Feed.GetFeed(toFeedId ?? int.Parse(ddlToFeed.SelectedValue));

                        if (fromFeed is not IPackageFeed fromPackageFeed || toFeed is not IPackageFeed toPackageFeed)
                            throw new InvalidOperationException("Feed does not support promotion.");

                        await fromPackageFeed.PromotePackageAsync(
                            new PackageVersionId(
                                new PackageNameId(fromPackageFeed.FeedType, id.Package.Name, id.Package.Group),
                                id.Package.Version
                            ),
                            toPackageFeed,
                            UserContext.Current?.UserInfo?.Name,
                            txtComments.Value,
                            cancellationToken: this.Context.CancellationToken
                        );
                    }
                }

                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            hIds,
            new SlimFormField("Promote:", $"{ids.Count} {targetType} packages"),
            new SlimFormField(
                "To feed:",
                ddlToFeed,
                new SimpleServerValidator(() => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPromote, AH.ParseInt(ddlToFeed.SelectedValue))
                    ? (ValidationResults)true
                    : new ValidationResults(false, "You are not authorized to promote packages to this feed."))
                { Solid = false }
            ),
            new SlimFormField("Comments:", txtComments),
            new ActionButtonContainer([
                btnSave,
                new CloseModalButtonLink()
            ])
        );
    }
    /// <summary>
    /// Performs no check itself. Rights are applied through the feed query, the validator and the
    /// per-package FeedView check.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
    /// <summary>
    /// Expects "feedId:a:b:c". "7:a:b:c" yields feed id 7 and the three unescaped strings "a", "b"
    /// and "c", passed in that order.
    /// </summary>
    private static (int? FeedId, ReplicationPackageId Package) parseDataId(string dataId)
    {
        // Turns "`:" into ":" first and then "``" into "`". A null input stays null.
        static string? unesc(string? s) => s?.Replace("`:", ":")?.Replace("``", "`");

        var parts = dataId.Split(':');
        return (int.Parse(parts[0]), new(unesc(parts[1]), unesc(parts[2]), unesc(parts[3])));
    }
}
