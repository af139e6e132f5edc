/*
 * Renders a modal form that repackages one package version under a new version number, optionally
 * placing the result in a different feed. The feed and package come from query-string arguments,
 * and the source feed must implement IRepackageFeed. The target-feed list comes from the feed's
 * promotion setting when one is set, or otherwise from every feed of the same type the user may
 * use. On postback the button handler checks privileges for the chosen target again, asks the
 * source feed to repackage, installs the output into the target, and records a promotion when the
 * feeds differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/repackage")]
[SecuredTaskRequired(ProGetSecuredTask.RepackagePackage)]
internal sealed class RepackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Null or empty means no group, and the displayed package name gets no group prefix.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? PackageGroup { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; } = null!;
    [QueryStringArgument]
    public string PackageVersion { get; set; } = null!;

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The argument names must match the property names above so the query-string binding fills
    /// them on the page; packageGroup may be null.
    /// </summary>
    public static string BuildUrl(int feedId, string? packageGroup, string packageName, string packageVersion)
    {
        return HttpArgumentProvider.BuildUrl<RepackagePage>(
            Arg("FeedId", feedId),
            Arg("PackageGroup", packageGroup),
            Arg("PackageName", packageName),
            Arg("PackageVersion", packageVersion)
        );
    }

    protected override void CreateChildControls()
    {
        var displayPackage = this.PackageName;
        // For example, group "a" and name "b" display as "a/b".
        if (!string.IsNullOrEmpty(this.PackageGroup))
            displayPackage = $"{this.PackageGroup}/{this.PackageName}";

        using var feed = Feed.GetFeed(this.FeedId);
        // A feed that cannot repackage, including a null result from GetFeed, ends the request
        // with HTTP 400.
        if (feed is not IRepackageFeed)
            throw new Web.HttpException(400, "This feed does not support repackaging.");

        var feedConfig = feed.FeedConfig;

        List<SelectListItem> targetFeeds;
        // A PromoteToFeedId of -1 limits the target to the source feed. A null config falls
        // through to the last branch, because both null-conditional comparisons are false.
        if (feedConfig?.PromoteToFeedId == -1)
        {
            targetFeeds = [new SelectListItem(feed.FeedName, feed.FeedId.ToString(), selected: true)];
        }
        else if (feedConfig?.PromoteToFeedId != null)
        {
            using var promoteFeed = feed.FeedConfig?.PromoteToFeedId != null ? Feed.GetFeed((FeedId)feed.FeedConfig.PromoteToFeedId) : null;
            targetFeeds = [new SelectListItem(feed.FeedName, feed.FeedId.ToString(), selected: true)];
            // The source feed is always listed first and preselected; the promotion feed is added
            // only if the user can manage it.
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, promoteFeed!.FeedId))
                targetFeeds.Add(new SelectListItem(promoteFeed.FeedName, promoteFeed.FeedId.ToString()));
        }
        else
        {
            // With no promotion setting, the list holds feeds of the same type (case-insensitive)
            // the user can access. Any feed other than the source also requires ManageFeeds.
            targetFeeds = Privobex.ProGet.Data.DB.Feeds_GetFeeds(false)
                .Where(f => string.Equals(f.FeedType_Name, feed.FeedTypeName, StringComparison.OrdinalIgnoreCase))
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedAccess, f.Feed_Id))
                .Where(f => f.Feed_Id == this.FeedId || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, f.Feed_Id))
                .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(), f.Feed_Id == this.FeedId))
                .ToList();
        }

        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var ddlTargetFeed = new SelectList(targetFeeds);
        var txtVersion = new AhTextInput
        {
            Required = true
        };
        var txtReason = new AhTextArea();

        AhControls.Add(
            this.MainContent,
            ctlError,
            new SlimFormField("Feed:", feed.FeedName),
            new SlimFormField("Target Feed:", ddlTargetFeed),
            new SlimFormField("Package name:", displayPackage),
            new SlimFormField("Package version:", PackageVersion),
            new SlimFormField("New version:", txtVersion),
            new SlimFormField("Reason:", txtReason),
            new ActionButtonContainer(
                new PostBackButtonLink("Repackage", async () =>
                {
                    // This is an ordinal, case-sensitive comparison, so "1.0" against "1.0.0"
                    // passes this check.
                    if (string.Equals(txtVersion.Value, this.PackageVersion))
                    {
                        ctlError.Controls.Add(new P("Cannot repackage to the same version."));
                        ctlError.Visible = true;
                        return;
                    }

                    using var sourceFeed = Feed.GetFeed(this.FeedId);

                    // Privileges are checked against the posted value, not the list built at
                    // render time.
                    var targetFeedId = int.Parse(ddlTargetFeed.SelectedValue);
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedAccess, targetFeedId);
                    if (this.FeedId != targetFeedId)
                        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, targetFeedId);

                    // When the target is the source, the already loaded source instance is reused
                    // rather than fetched again.
                    using var targetFeed = this.FeedId == targetFeedId ? sourceFeed : Feed.GetFeed(targetFeedId)!;
                    using var results = await ((IRepackageFeed)sourceFeed).RepackageAsync(new()
                    {
                        Group = this.PackageGroup,
                        Name = this.PackageName,
                        OriginalVersion = this.PackageVersion,
                        NewVersion = txtVersion.Value,
                        Comments = txtReason.Value,
                        RepackagedBy = WebUserContext.UserInfo?.Name
                    });
                    // The repackaged output always goes into the target feed, which may be the
                    // source feed itself.
                    await ((IRepackageFeed)targetFeed).InstallPackageAsync(results);

                    if (this.FeedId != targetFeedId)
                    {
                        // A promotion is recorded only for a cross-feed move. It uses the source
                        // feed's name from the render-time lookup.
                        await Packages_RecordPackagePromotionAsync(
                            this.PackageName,
                            this.PackageVersion,
                            this.PackageGroup,
                            feed.FeedName,
                            targetFeed.FeedName,
                            WebUserContext.UserInfo!.Name,
                            txtReason.Value,
                            txtVersion.Value
                        );
                    }

                    // The modal closes and navigates to the new version's overview in the target
                    // feed.
                    this.CloseModalWindow(PackageOverviewPage.BuildUrl(targetFeed, this.PackageGroup, this.PackageName, txtVersion.Value));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
