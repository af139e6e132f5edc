/*
 * Promotes packages chosen in the parent window's packages table to one target feed, inside a
 * modal. The first GET only posts the parent's selected values back as the hidden ids field. On
 * postback the ids are parsed, and every source feed must share one feed type and a consistent
 * promotion target. A dropdown then offers the authorized feeds of that type. The Promote callback
 * promotes each package through IPromotionFeed and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.AH;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [ModalPage]
    [PageTitle("Bulk Promote Packages")]
    [CanonicalUrl("/packages/bulk-promote")]
    internal sealed class BulkPromotePackagesPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<BulkPromotePackagesPage>();

        protected override void CreateChildControls()
        {
            // We need to send potentially a lot of data from the packages feed page, so we pass the packages (including feed IDs — which is what
            // differentiates it from a standard PackageId) as a comma-delimited list in a hidden text box.
            // Using a GET could hit URL limits, so this page has to POST itself first as well.
            var hiddenIds = new AhHiddenInput();
            hiddenIds.Key = "ids";
            if (!this.IsPostBack)
            {
                this.HeadContent.Add(new JavascriptBlock(@"$(function(){$('[name=""ids""]').val(parent.AhTable.GetValues('packages'));$('form').submit();});"));
                this.MainContent.Add(hiddenIds);
                return;
            }

            var idsStr = this.Context.Request.Form["ids"];
            // ToList parses every id at once, so one malformed id throws before any check; ids is
            // null when no ids field was posted, and the pattern below is true for null and for an
            // empty list.
            var ids = idsStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(parseDataId).ToList();
            if (ids?.Count is not > 0)
            {
                AhControls.Add(this.MainContent,
                    InfoBox.Error("No packages selected for promotion."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // data
            FeedType? targetType = null;
            var fromFeedIds = new HashSet<int>();
            int? toFeedId = null;

            // check same feed type
            foreach (var item in ids)
            {
                var feed = Feed.GetFeed(item.FeedId);
                targetType ??= feed.FeedType;
                toFeedId ??= feed.FeedConfig?.PromoteToFeedId;

                if (targetType != feed.FeedType)
                {
                    AhControls.Add(this.MainContent,
                        InfoBox.Error($"All packages must be of the same type (e.g. you can't promote a {targetType} package and {feed.FeedType} at the same time."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }
                // A PromoteToFeedId of -1 on any selected feed stops the page, even if it was the
                // first feed and set toFeedId to -1.
                if (feed.FeedConfig?.PromoteToFeedId == -1)
                {
                    AhControls.Add(this.MainContent,
                        InfoBox.Error("Some of the selected package feeds have disabled package promotion."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }
                if (feed.FeedConfig?.PromoteToFeedId != null && feed.FeedConfig.PromoteToFeedId != toFeedId)
                {
                    AhControls.Add(this.MainContent,
                        InfoBox.Error("Some of the selected package feeds use a promotion pipeline, but use a different target feed."),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                fromFeedIds.Add(item.FeedId);
            }

            // generate dropdown
            var availableFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_PromoteToFeed)
                .Where(f => f.FeedType_Name == FeedTypes.FromFeedType(targetType.Value))
                .Where(f => !fromFeedIds.Contains(f.Feed_Id))
                .Where(f => (toFeedId == null || toFeedId == f.Feed_Id))
                .OrderBy(f => f.Feed_Name)
                .ToList();

            if (availableFeeds.Count == 0)
            {
                AhControls.Add(this.MainContent,
                    InfoBox.Error(
                        new P($"Based on the selected packages, there are no available {targetType} feeds you can promote to."),
                        new P("You can't promote to any of the feeds that the selected packages are currently in, and you need to have permission to promote to other feeds.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // Option values are feed ids as strings, read back through SelectedValue by the
            // validator and the callback.
            var ddlToFeed = new Select(availableFeeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));

            var txtComments = new AhTextArea { Placeholder = "No comments", Rows = 3 };

            var doPromote = new PostBackButtonLink("Promote Packages", async () =>
            {
                foreach (var item in ids)
                {
                    // The skip test uses the delete-packages permission on the source feed, and
                    // skipped items get no message.
                    if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DeletePackages, item.FeedId))
                        continue;

                    using var fromFeed = Feed.GetFeed(item.FeedId);
                    // A pipeline target from toFeedId takes precedence; otherwise int.Parse reads
                    // the dropdown's selected feed id.
                    using var toFeed = Feed.GetFeed(toFeedId ?? int.Parse(ddlToFeed.SelectedValue));

                    // Throwing ends the loop, so the remaining items are not promoted and
                    // CloseModalWindow is not reached.
                    if (fromFeed is not IPromotionFeed fromPromotion || toFeed is not IPromotionFeed)
                        throw new InvalidOperationException("Feed does not support promotion.");

                    // PromotedBy is the current user's name, Comments come from the text area, and
                    // the version string is parsed by the source feed.
                    await fromPromotion.PromotePackageAsync(
                        new PromotionOptions
                        {
                            PackageId = new BrowsablePackageId(item.PackageId.Group, item.PackageId.Name, fromFeed.ParseVersion(item.PackageId.Version), null),
                            PromotedBy = WebUserContext.UserInfo.Name,
                            Comments = txtComments.Value
                        },
                        toFeed
                    );
                }

                this.CloseModalWindow(refreshUrl: null);
            });
            // hiddenIds is added again so the ids are posted with the Promote click, which reruns
            // this method from Form["ids"].
            AhControls.Add(this.MainContent,
                hiddenIds,
                new SlimFormField("Promote:", $"{ids.Count} {targetType} packages"),
                new SlimFormField("To feed:", ddlToFeed, new SimpleServerValidator(() => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_PromoteToFeed, AH.ParseInt(ddlToFeed.SelectedValue)) ? true : new ValidationResults(false, "You are not authorized to promote packages to this feed.")) { Solid = false }),
                new SlimFormField("Comments:", txtComments),
                new ActionButtonContainer(doPromote, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // checked in action
        }

        /// <summary>
        /// Needs at least four ':'-separated fields: field 0 is the int feed id, and fields 1–3 are
        /// unescaped into ReplicationPackageId in order, so "7:x:y:2.1" gives feed 7 with "x", "y",
        /// "2.1".
        /// </summary>
        private static (int FeedId, ReplicationPackageId PackageId) parseDataId(string dataId)
        {
            static string? unesc(string s) => s?.Replace("`:", ":")?.Replace("``", "`");
            var p = dataId.Split(':');
            return (
                int.Parse(p[0]),
                new ReplicationPackageId(unesc(p[1]), unesc(p[2]), unesc(p[3]))
            );
        }
    }
}
