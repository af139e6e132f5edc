/*
 * Rebuilds a NuGet package under a new version number in a modal page, optionally placing the
 * result in another feed of the same type. CreateChildControls reads the feed, name and version
 * from the query string, fills a target-feed list and wires up a Repackage button. The button's
 * handler checks the input and the user's rights, then has the source feed write the repackaged
 * package to a temporary stream. It installs that stream into the target feed and records a
 * promotion when the package moves between feeds. A failed check shows a message in the error box
 * and stops the handler; success closes the modal and opens the new package's overview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages
{
    /// <summary>
    /// Opening the page requires ManagePackages; rights on the chosen target feed are checked again
    /// in the click handler.
    /// </summary>
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Repackage NuGet Package")]
    [CanonicalUrl("/packages/repackage")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class RepackageNuGetPackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// FeedId, Name and Version come from the query string that BuildUrl writes; Name and
        /// Version are later dereferenced with the null-forgiving operator, so the page expects
        /// both.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string? Name { get; set; }
        [QueryStringArgument]

        public string? Version { get; set; }

        /// <summary>
        /// Exposes FeedId through the explicit IScopedByFeed member as a nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// The argument names come from nameof, so they stay in step with the query-string
        /// properties above.
        /// </summary>
        public static string BuildUrl(int feedId, string name, string version) => HttpArgumentProvider.BuildUrl<RepackageNuGetPackagePage>(SimplePageBase.Arg(nameof(FeedId), feedId), SimplePageBase.Arg(nameof(Name), name), SimplePageBase.Arg(nameof(Version), version));

        protected override void CreateChildControls()
        {
            // This only adds a warning; repackaging in the free edition still continues below.
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                this.MainContent.Add(
                    InfoBox.Warning("Repackaging is limited in ProGet Free. You can repackage, but only through the web interface (i.e. not API), and you won't be able to see who did it, when, or why. See the ", PrivobexDocsLink.Repackage("Repackaging"), " documentation for more information")
                );
            }

            var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
            // The original version is what RepackageAsync reads from, and it is also compared
            // against the new version to reject a same-version repackage.
            var version = NuGetVersion.Parse(this.Version!);

            // Builds a list with the source feed first, preselected, and adds the configured
            // promotion target only if the user may promote into it; the using block disposes the
            // loaded target Feed.
            List<SelectListItem> FromPromotionTarget(NuGetFeed sourceFeed)
            {
                using (var promotionTarget = Feed.GetFeed(sourceFeed.FeedConfig!.PromoteToFeedId))
                {
                    var items = new List<SelectListItem>
                    {
                        new SelectListItem(sourceFeed.FeedName, sourceFeed.FeedId.ToString(CultureInfo.InvariantCulture), true)
                    };

                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackage, promotionTarget.FeedId))
                        items.Add(new SelectListItem(promotionTarget.FeedName, promotionTarget.FeedId.ToString(CultureInfo.InvariantCulture)));

                    return items;
                }
            }

            // When the source feed has a promotion target, only that pair is offered. Otherwise
            // the list holds every feed of the same feed type where the user can manage packages;
            // any feed other than the source also needs PromotePackage rights. The source feed is
            // preselected.
            var ddlTargetFeed = new SelectList(
                feed.FeedConfig?.PromoteToFeedId != null
                    ? FromPromotionTarget(feed)
                    : DB.Feeds_GetFeeds(repackableOnly: false)
                        .Where(f => string.Equals(f.FeedType_Name, feed.FeedType.ToString(), StringComparison.OrdinalIgnoreCase))
                        .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackages, feed: f.Feed_Id))
                        .Where(f => f.Feed_Id == this.FeedId || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackage, feed: f.Feed_Id))
                        .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(CultureInfo.InvariantCulture), f.Feed_Id == this.FeedId))
                        .ToList()
            );

            var txtVersion = new AhTextInput() { Required = true };
            var txtReason = new AhTextArea();
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btnSave = new PostBackButtonLink()
            {
                InnerText = "Repackage",
                ClickAsync = async () =>
                {
                    // The option values were written with the invariant culture, so parsing them
                    // back the same way gives the feed id.
                    var targetFeedId = int.Parse(ddlTargetFeed.SelectedValue!, CultureInfo.InvariantCulture);

                    // Rights are checked again on postback because the posted value is not limited
                    // to the list that was rendered; PromotePackage is needed only when the
                    // package leaves the source feed.
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManagePackages, targetFeedId);
                    if (this.FeedId != targetFeedId)
                    {
                        WebUserContext.ValidatePrivileges(ProGetSecuredTask.PromotePackage, targetFeedId);
                    }

                    // Reuses the feed that is already loaded when the target is the source.
                    var targetFeed = this.FeedId == targetFeedId ? feed : NuGetFeed.GetNuGetFeed(targetFeedId);

                    // Checks run in order: invalid version, same version as the original, then a
                    // clash with an existing version. Each one adds its message and returns before
                    // any package is built. For example, entering 1.2.0 for a package at 1.2.0
                    // stops at the second check.
                    var newVersion = NuGetVersion.Parse(txtVersion.Value);
                    if (!newVersion.IsValid)
                    {
                        ctlError.Controls.Add(new LiteralHtml($"{txtVersion.Value} is not a valid NuGet package version.", true));
                        ctlError.Visible = true;
                        return;
                    }
                    if (newVersion == version)
                    {
                        ctlError.Controls.Add(new LiteralHtml("Cannot repackage to the same version number.", true));
                        ctlError.Visible = true;
                        return;
                    }

                    // Only users without overwrite rights are stopped by an existing version;
                    // users who have them go on, and the install step replaces it.
                    if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, targetFeedId))
                    {
                        var existingPackages = await targetFeed.LocalPackages.FindPackagesByIdAsync(new NuGetQueryOptions(), this.Name!);
                        foreach (var existingPackage in existingPackages)
                        {
                            if (existingPackage.Version == newVersion)
                            {
                                ctlError.Controls.Add(new LiteralHtml($"Version {txtVersion.Value} of this package is already present in this feed.", true));
                                ctlError.Visible = true;
                                return;
                            }
                        }
                    }

                    // The package is built from the source feed, not the target; the temporary
                    // stream is disposed after the install.
                    using (var stream = TemporaryStream.Create())
                    {
                        await feed.RepackageAsync(
                            output: stream,
                            alId: null,
                            name: this.Name!,
                            version: version,
                            newVersion: newVersion,
                            repackageDate: DateTimeOffset.UtcNow,
                            reason: txtReason.Value,
                            promotionFromFeed: null,
                            userName: WebUserContext.UserInfo.Name,
                            userIP: null
                        );

                        // Rewinds the stream that RepackageAsync has just written so
                        // InstallPackageAsync reads it from the start.
                        stream.Position = 0;
                        // Overwrite rights decide the install options: users who may overwrite
                        // replace an existing version, while the rest may only create a new one.
                        await targetFeed.InstallPackageAsync(stream, WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, targetFeedId) ? InstallPackageOptions.Overwrite : InstallPackageOptions.CreateOnly);

                        // A promotion is recorded only for a move between feeds, pairing the
                        // original version string from the query with the new one typed by the
                        // user.
                        if (this.FeedId != targetFeedId)
                        {
                            await DB.Packages_RecordPackagePromotionAsync(
                                package_Name: this.Name!,
                                package_Version: this.Version!,
                                package_Name_New: null,
                                sourceFeed_Name: feed.FeedName,
                                targetFeed_Name: targetFeed.FeedName,
                                user_Name: WebUserContext.UserInfo.Name,
                                promote_Reason: txtReason.Value,
                                package_Version_New: txtVersion.Value
                            );
                        }
                    }

                    // The new version is parsed again from the text box so the overview URL points
                    // at the repackaged version in the target feed.
                    this.CloseModalWindow(
                        PackageOverviewPage.BuildUrl(
                            targetFeedId,
                            new CommonPackageId(this.Name!, NuGetVersion.Parse(txtVersion.Value))
                        )
                    );
                }
            };

            // The error box is added first so validation messages appear above the form.
            this.MainContent.Add(
                ctlError,

                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Target Feed:", ddlTargetFeed),
                new SlimFormField("Package name:", this.Name),
                new SlimFormField("Package version:", this.Version),
                new SlimFormField("New version:", txtVersion),
                new SlimFormField("Reason:", txtReason),

                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
