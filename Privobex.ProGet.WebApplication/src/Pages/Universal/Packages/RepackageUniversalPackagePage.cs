/*
 * Builds a modal form that repackages a universal package under a new version number, either
 * within its own feed or into another universal feed. The list of target feeds comes from the
 * source feed's promote-to setting when one is set, and otherwise from every universal feed the
 * user may manage. When the Repackage button is clicked, the handler checks privileges and the new
 * version, then has the source feed write the repackaged file into a temporary stream. The target
 * feed then installs that stream, and a promotion record is written when the target differs from
 * the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.UPack;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages
{
    /// <summary>
    /// Opening the page requires ManageFeeds, and the feed used for that check comes from the
    /// IScopedByFeed implementation below.
    /// </summary>
    [ModalPageAttribute(Width = 640, Height = 480)]
    [PageTitle("Repackage Universal Package")]
    [CanonicalUrl("/universal-packages/repackage")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class RepackageUniversalPackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Identifies the source feed that holds the package being repackaged.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Optional, so Group may be null for packages that have no group.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Group { get; set; }

        [QueryStringArgument]
        public string Name { get; set; }

        [QueryStringArgument]
        public string Version { get; set; }

        /// <summary>
        /// Exposes the source FeedId for feed-scoped checks such as the ManageFeeds requirement on
        /// the class.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Produces a URL whose query-string names match the QueryStringArgument properties, so the
        /// page binds them back on load.
        /// </summary>
        public static string BuildUrl(int feedId, string group, string name, string version)
        {
            return HttpArgumentProvider.BuildUrl<RepackageUniversalPackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Group), group),
                Arg(nameof(Name), name),
                Arg(nameof(Version), version)
            );
        }

        protected override void CreateChildControls()
        {
            // Shows a warning only and does not block the form.
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                this.MainContent.Add(
                    InfoBox.Warning("Repackaging is limited in ProGet Free. You can repackage, but only through the web interface (i.e. not API), and you won't be able to see who did it, when, or why. See the ", WebApplication.Controls.PrivobexDocsLink.Repackage("Repackaging"), " documentation for more information")
                );
            }

            var feed = UniversalFeed.GetUniversalFeed(this.FeedId);
            // Parsed once here and captured by the click handler, which compares it with the new
            // version and passes it to RepackageAsync.
            var version = UniversalPackageVersion.Parse(this.Version);

            List<SelectListItem> promoteTo;
            // With a promote-to feed configured, the choices are limited to the source feed and
            // that one feed.
            if (((Feed)feed).FeedConfig?.PromoteToFeedId != null)
            {
                // The promote-to feed object lives only as long as this block, so just its name
                // and id are kept in the list.
                using (var promoteToFeed = ((Feed)feed).FeedConfig?.PromoteToFeedId != null ? Feed.GetFeed(((Feed)feed).FeedConfig.PromoteToFeedId) : null)
                {
                    // The source feed is always listed first and pre-selected.
                    promoteTo = new List<SelectListItem>
                    {
                        new SelectListItem(
                            ((Feed) feed).FeedName,
                            ((Feed) feed).FeedId.ToString(CultureInfo.InvariantCulture),
                            true
                        )
                    };

                    // The promote-to feed is offered only if the user can manage packages there.
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackages, promoteToFeed.FeedId))
                    {
                        promoteTo.Add(
                            new SelectListItem(
                                promoteToFeed.FeedName,
                                promoteToFeed.FeedId.ToString(CultureInfo.InvariantCulture)
                            )
                        );
                    }
                }
            }
            else
            {
                // For example, with universal feeds A (source), B and C, where the user has
                // ManageFeeds on A and B and ManagePackages only on B, the list becomes A
                // (selected) and B. C is left out because it fails the ManageFeeds filter.
                promoteTo = DB.Feeds_GetFeeds().Where(f => f.FeedType_Name == "Universal").Where(
                        f => WebUserContext.IsAuthorizedForTask(
                            ProGetSecuredTask.ManageFeeds,
                            f.Feed_Id
                        )
                    ).Where(
                        f => f.Feed_Id == FeedId || WebUserContext.IsAuthorizedForTask(
                            ProGetSecuredTask.ManagePackages,
                            f.Feed_Id
                        )
                    ).Select(
                        f => new SelectListItem(
                            f.Feed_Name,
                            f.Feed_Id.ToString(CultureInfo.InvariantCulture),
                            f.Feed_Id == this.FeedId
                        )
                    ).ToList();
            }

            var ddlTargetFeed = new SelectList(
                promoteTo
            );

            var txtVersion = new AhTextInput { Required = true };
            var txtReason = new AhTextArea();

            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };

            var btnAction = new PostBackButtonLink
            {
                InnerText = "Repackage",
                ClickAsync = async () =>
                {
                    // The posted selection is checked again here, because the list filtering above
                    // only shapes what is displayed.
                    var targetFeedId = int.Parse(ddlTargetFeed.SelectedValue, CultureInfo.InvariantCulture);
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, targetFeedId);
                    if (this.FeedId != targetFeedId)
                    {
                        // Moving a package to another feed also needs ManagePackages on that feed,
                        // which matches the rule used to build the list.
                        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManagePackages, targetFeedId);
                    }

                    // Reuses the already loaded source feed when the target is the same feed.
                    var targetFeed = (this.FeedId == targetFeedId) ? feed : UniversalFeed.GetUniversalFeed(targetFeedId);
                    // TryParse yields null for bad input, so it is reported on the form instead of
                    // being parsed.
                    var newVersion = UniversalPackageVersion.TryParse(txtVersion.Value);
                    if (newVersion == null)
                    {
                        ctlError.Controls.Add(new LiteralHtml(txtVersion.Value + " is not a valid semantic version.", true));
                        ctlError.Visible = true;
                        return;
                    }

                    // Keeping the same version would reinstall the same identity, so it is
                    // refused.
                    if (newVersion == version)
                    {
                        ctlError.Controls.Add(new LiteralHtml("Cannot repackage to the same version number.", true));
                        ctlError.Visible = true;
                        return;
                    }

                    // Users without PromotePackages on the target get an up-front
                    // duplicate-version check, and the install below uses CreateOnly for them.
                    if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, targetFeedId))
                    {
                        var existing = await DB.ProGetPackages_GetPackageVersionsAsync(targetFeedId, this.Group, this.Name);
                        foreach (var package in existing)
                        {
                            // Versions are compared as parsed values rather than as text, so
                            // different spellings of the same version still count as equal.
                            if (UniversalPackageVersion.Parse(package.Version_Text) == newVersion)
                            {
                                ctlError.Controls.Add(new LiteralHtml("Version " + txtVersion.Value + " of this package is already present in this feed.", true));
                                ctlError.Visible = true;
                                return;
                            }
                        }
                    }

                    // The repackaged file exists only in this temporary stream, which is disposed
                    // after the install.
                    using (var stream = TemporaryStream.Create())
                    {
                        await feed.RepackageAsync(
                            stream,
                            this.Group,
                            this.Name,
                            version,
                            newVersion,
                            DateTimeOffset.UtcNow,
                            txtReason.Value,
                            null,
                            WebUserContext.UserInfo.Name
                        );

                        // RepackageAsync leaves the position at the end of the stream, so it is
                        // rewound before the target feed reads it.
                        stream.Position = 0;
                        await targetFeed.InstallPackageAsync(
                            stream,
                            WebUserContext.IsAuthorizedForTask(
                                ProGetSecuredTask.PromotePackages,
                                targetFeedId
                            )
                            ? InstallPackageOptions.Default
                            : InstallPackageOptions.CreateOnly
                        );

                        // A promotion record is written only for cross-feed moves. It stores the
                        // original version text and the new version text.
                        if (this.FeedId != targetFeedId)
                        {
                            await DB.Packages_RecordPackagePromotionAsync(
                                this.Name,
                                this.Version,
                                this.Group,
                                ((Feed)feed).FeedName,
                                ((Feed)targetFeed).FeedName,
                                WebUserContext.UserInfo.Name,
                                txtReason.Value,
                                txtVersion.Value
                            );
                        }
                    }

                    // Closes the modal and opens the new version's overview page in the target
                    // feed.
                    this.CloseModalWindow(PackageOverviewPage.BuildUrl(targetFeedId, this.Group, this.Name, newVersion.ToString()));
                }
            };

            // The error box comes first so that validation messages appear above the fields.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Feed:", ((Feed)feed).FeedName),
                new SlimFormField("Target Feed:", ddlTargetFeed),
                new SlimFormField("Package group:", this.Group),
                new SlimFormField("Package name:", this.Name),
                new SlimFormField("Package version:", this.Version),
                new SlimFormField("New version:", txtVersion),
                new SlimFormField("Reason:", txtReason),
                new ActionButtonContainer(
                    btnAction,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
