/*
 * Renders a modal form for repackaging one package version under a new version number, optionally
 * into another feed, and performs that repackaging on postback. The query-string arguments
 * identify the source feed and package; CreateChildControls builds the form from them, picking the
 * offered target feeds from the source feed's promotion setting and the user's rights. The
 * Repackage button handler checks the target feed and its privileges again, calls RepackageAsync
 * on the source feed, then closes the modal and sends the user to the new version's overview page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [ModalPage]
    [CanonicalUrl("/packages/repackage")]
    [SecuredTaskRequired(ProGetSecuredTask.RepackagePackages)]
    internal sealed class RepackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageGroup { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Exposes the required feed argument through the interface, which takes a nullable id.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        [Obsolete]
        public static string BuildUrl(int feedId,string packageGroup, string packageName, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<RepackagePage>(
                Arg("FeedId", feedId),
                Arg("PackageGroup", packageGroup),
                Arg("PackageName", packageName),
                Arg("PackageVersion", packageVersion)
            );
        }
        /// <summary>
        /// Builds the page URL from a package version identity, taking group, name and version from
        /// its parts.
        /// </summary>
        public static string BuildUrl(int feedId, PackageVersionId purl)
        {
            return HttpArgumentProvider.BuildUrl<RepackagePage>(
                Arg("FeedId", feedId),
                Arg("PackageGroup", purl.Name.Group),
                Arg("PackageName", purl.Name.Name),
                Arg("PackageVersion", purl.Version)
            );
        }
        protected override void CreateChildControls()
        {
            // Display name only; the group is prefixed with a slash when present, so group "acme"
            // and name "lib" show as "acme/lib".
            var name = this.PackageName;
            if (!string.IsNullOrEmpty(this.PackageGroup))
                name = this.PackageGroup + '/' + this.PackageName;

            using var feed = Feed.GetFeed(this.FeedId);
            // Only feeds implementing IRepackageFeed can serve as source; the postback handler
            // casts to it without another check.
            if (feed is not IRepackageFeed)
                throw new HttpException(400, "This feed does not support repackaging.");

            IEnumerable<SelectListItem> options;
            // A promotion target of -1 limits the choice to the source feed itself.
            if (feed.FeedConfig?.PromoteToFeedId == -1)
            {
                options = [new SelectListItem(feed.FeedName, feed.FeedId.ToString(), selected: true)];
            }
            else if (feed.FeedConfig?.PromoteToFeedId != null)
            {
                // With a configured promotion target, the source feed is preselected and the
                // promotion feed is added only if the user may repackage into it.
                using var promotionFeed = feed.FeedConfig?.PromoteToFeedId is not null ? Feed.GetFeed(feed.FeedConfig.PromoteToFeedId.Value) : null;
                options = [new SelectListItem(feed.FeedName, feed.FeedId.ToString(), selected: true)];
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.RepackageOtherFeedPackages, promotionFeed.FeedId))
                    options = options.Append(new SelectListItem(promotionFeed.FeedName, promotionFeed.FeedId.ToString()));
            }
            else
            {
                // Without a promotion target, any non-deleted feed of the same feed type qualifies
                // if the user has CreateFeed on it; feeds other than the source also need
                // RepackageOtherFeedPackages.
                options = DB.Feeds_GetFeeds(YNIndicator.No)
                    .Where(f => string.Equals(f.FeedType_Name, feed.Data.FeedType_Name, StringComparison.OrdinalIgnoreCase))
                    .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateFeed, f.Feed_Id))
                    .Where(f => f.Feed_Id == this.FeedId || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.RepackageOtherFeedPackages, f.Feed_Id))
                    .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(), selected: f.Feed_Id == this.FeedId))
                    .ToList();
            }

            var ddlTargetFeed = new SelectList(
                options
            );
            var txtVersion = new AhTextInput { Required = true };
            var txtReason = new AhTextArea();
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            this.MainContent.AhControls().AddRange(
                ctlError,
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Target Feed:", ddlTargetFeed),
                new SlimFormField("Package name:", name),
                new SlimFormField("Package version:", this.PackageVersion),
                new SlimFormField("New version:", txtVersion),
                new SlimFormField("Reason:", txtReason),
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        "Repackage",
                        async () =>
                        {
                            // Rejects reuse of the current version and shows the error box instead
                            // of repackaging.
                            if (txtVersion.Value == this.PackageVersion)
                            {
                                ctlError.Controls.Add(new P("Cannot repackage to the same version."));
                                ctlError.Visible = true;
                                return;
                            }

                            // The feed is fetched again because the postback runs separately from
                            // the render-time instance.
                            using var sourceFeed = Feed.GetFeed(this.FeedId);
                            // The posted dropdown value is validated again here, since the
                            // filtered option list only limited what was shown.
                            var targetFeedId = int.Parse(ddlTargetFeed.SelectedValue);
                            WebUserContext.ValidatePrivileges(ProGetSecuredTask.CreateFeed, targetFeedId);
                            if (this.FeedId != targetFeedId)
                                WebUserContext.ValidatePrivileges(ProGetSecuredTask.RepackageOtherFeedPackages, targetFeedId);
                            
                            // Reuses the source feed object when the target is the same feed
                            // rather than opening it twice.
                            using var targetFeed = this.FeedId == targetFeedId ? sourceFeed : Feed.GetFeed(targetFeedId);
                            await ((IRepackageFeed)sourceFeed).RepackageAsync(
                                new PackageVersionId(
                                    new PackageNameId(((IFeed)sourceFeed).FeedType, this.PackageName, this.PackageGroup, null),
                                    this.PackageVersion,
                                    default,
                                    null
                                ),
                                txtVersion.Value,
                                (IRepackageFeed)targetFeed,
                                WebUserContext.UserInfo?.Name,
                                txtReason.Value,
                                this.Context.CancellationToken
                            );

                            // Navigates to the repackaged version in the target feed, keeping the
                            // original group and name.
                            this.CloseModalWindow(PackageOverviewPage.BuildUrl(targetFeed.FeedId, this.PackageGroup, this.PackageName, txtVersion.Value));
                        }
                    ),
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}
