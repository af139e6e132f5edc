/*
 * Modal page that promotes a package version from one feed to another feed of the same type. On
 * render it validates the source feed, warns under free, edge-node or invalid licensing, and stops
 * if the feed disables promotion. It then lists the target feeds the user may both promote to and
 * deploy to. When the source feed configures a fixed promotion target, that feed's name is shown
 * and the drop-down is hidden. The Promote button re-reads the feeds, checks deploy rights on the
 * target, requires both feeds to support promotion, runs the promotion and closes the modal; any
 * exception is shown in the error box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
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

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [SecuredTaskRequired(ProGetSecuredTask.PromotePackages)]
    [CanonicalUrl("/packages/promote")]
    [ModalPage]
    internal sealed class PromotePackagePage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// ParentUrl is captured from the current request's raw URL. If an anonymous user has no
        /// target feeds, it becomes the return address for the login page.
        /// </summary>
        public static string BuildUrl(string packageName, string groupName, string version, int fromFeedId, string fileType = null)
        {
            return BuildUrl<PromotePackagePage>(
                Arg("PackageName", packageName),
                Arg("GroupName", groupName),
                Arg("Version", version),
                Arg("FileType", fileType),
                Arg("FromFeedId", fromFeedId),
                Arg("ParentUrl", AhHttpContext.Current.Request.RawUrl)
            );
        }

        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string FileType { get; set; }
        [QueryStringArgument]
        public int FromFeedId { get; set; }
        [QueryStringArgument]
        public string ParentUrl { get; set; }

        /// <summary>
        /// Reports the source feed as the feed this page is scoped by.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FromFeedId;

        protected override void CreateChildControls()
        {
            // This single error box is shared by every failure path, both at render time and in
            // the click handler, and stays hidden until a message is added.
            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var feeds = DB.Feeds_GetFeeds(false);
            // The source feed is found in the list already loaded. An unknown id ends rendering
            // with an error and a close button only.
            var fromFeedData = feeds.FirstOrDefault(f => f.Feed_Id == this.FromFeedId);
            if (fromFeedData == null)
            {
                ctlError.Controls.Add(new P("Invalid from feed."));
                ctlError.Visible = true;
                this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            this.Title = "Promote " + this.PackageName + " from " + fromFeedData.Feed_Name;

            if (Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        "Package promotion is limited in ProGet Free. You can promote packages, but only through the web interface (i.e. not API), and you won't be able to see who did it, when, or why. See the ", PrivobexDocsLink.PackagePromotion("Package Promotion Availability"), " documentation for more information"
                    )
                );
            }

            using var fromFeed = Feed.GetFeed(this.FromFeedId);
            // A PromoteToFeedId of -1 marks promotion as disabled. A null feed or config falls
            // through, because a null value never equals -1.
            if (fromFeed?.FeedConfig?.PromoteToFeedId == -1)
            {
                ctlError.Controls.Add(new P("This feed has disabled package promotion."));
                ctlError.Visible = true;
                this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // Candidate targets exclude the source feed, must share its feed type, and must grant
            // the user both promote and deploy rights. They are ordered by name for the drop-down.
            var openFeeds = feeds
                .Where(f => f.Feed_Id != this.FromFeedId)
                .Where(f => f.FeedType_Name == fromFeedData.FeedType_Name)
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, f.Feed_Id))
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeployPackages, f.Feed_Id))
                .OrderBy(f => f.Feed_Name)
                .ToList();
            // With no candidates, an anonymous user's modal is closed and they are sent to log in,
            // with ParentUrl as the return address. A signed-in user sees an error instead.
            if (openFeeds.Count == 0)
            {
                if (WebUserContext.IsAnonymous)
                {
                    this.CloseModalWindow(LogInPage.BuildUrl(this.ParentUrl));
                    return;
                }
                else
                {
                    ctlError.Controls.Add(new P("There are no available feeds to promote the '" + this.PackageName + "' package."));
                    ctlError.Visible = true;
                    this.MainContent.Add(ctlError, new ActionButtonContainer(new CloseModalButtonLink()));
                    return;
                }
            }

            var ddlToFeed = new SelectList(openFeeds.Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString())));
            var txtComments = new AhTextArea { Placeholder = "No comments", Rows = 3 };

            var btnPromote = new PostBackButtonLink
            {
                InnerText = "Promote",
                ClickAsync = async () =>
                {
                    try
                    {
                        // The feed is loaded again here because the outer fromFeed is disposed
                        // when CreateChildControls returns, which is before any click runs.
                        using var fromFeed = Feed.GetFeed(fromFeedData.Feed_Id);

                        // A configured target always overrides the drop-down. For example, a
                        // PromoteToFeedId of 7 yields 7 whatever was selected, and an unparsable
                        // selection yields 0.
                        var toFeedId = fromFeed?.FeedConfig?.PromoteToFeedId != null
                                        ? fromFeed.FeedConfig.PromoteToFeedId.Value
                                        : AH.ParseInt(ddlToFeed.SelectedValue).GetValueOrDefault();

                        // Deploy rights are checked again at click time because toFeedId may come
                        // from configuration or from the posted selection, not from the filtered
                        // list.
                        WebUserContext.ValidatePrivileges(ProGetSecuredTask.DeployPackages, toFeedId);

                        using var toFeed = Feed.GetFeed(toFeedId);

                        // Both feeds must implement IPromotionFeed. A failure here throws into the
                        // catch below, which shows the message without closing the modal.
                        if (fromFeed is not IPromotionFeed promotionFeed)
                            throw new InvalidOperationException($"Specified from feed {fromFeed?.FeedName} (ID={this.FromFeedId}) does not support package promotion.");

                        if (toFeed is not IPromotionFeed)
                            throw new InvalidOperationException($"Specified to feed {toFeed?.FeedName} (ID={ddlToFeed.SelectedValue}) does not support package promotion.");

                        // The version string is parsed by the source feed's own version parser.
                        // PromotedBy is null when no user info is available.
                        await promotionFeed.PromotePackageAsync(
                            new PromotionOptions
                            {
                                PackageId = new BrowsablePackageId(this.GroupName, this.PackageName, fromFeed.ParseVersion(this.Version)),
                                PromotedBy = UserContext.Current?.UserInfo?.Name,
                                Comments = txtComments.Value
                            },
                            toFeed,
                            this.Context.CancellationToken
                        );

                        // Passing true closes the modal only after the promotion has completed
                        // without an exception.
                        this.CloseModalWindow(true);
                    }
                    catch (Exception ex)
                    {
                        // Each failed attempt appends another message to the same box, and the
                        // modal stays open so the user can see it.
                        ctlError.Controls.Add(new P("An error occurred promoting the package: " + ex.Message));
                        ctlError.Visible = true;
                    }
                }
            };

            // This feed is fetched only to display the configured target's name, and it is null
            // when no fixed target exists.
            using var promoteToFeed = fromFeed.FeedConfig?.PromoteToFeedId.HasValue == true ? Feed.GetFeed(fromFeed.FeedConfig.PromoteToFeedId.Value) : null;

            // The two "To feed" fields are mutually exclusive: the drop-down shows only when
            // PromoteToFeedId is null, and the fixed name shows otherwise.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("To feed:", ddlToFeed) { Visible = fromFeed.FeedConfig?.PromoteToFeedId == null },
                new SlimFormField("To feed:", promoteToFeed?.FeedName) { Visible = fromFeed.FeedConfig?.PromoteToFeedId != null },
                new SlimFormField("Comments:", txtComments),
                new ActionButtonContainer(btnPromote, new CloseModalButtonLink())
            );
        }
    }
}
