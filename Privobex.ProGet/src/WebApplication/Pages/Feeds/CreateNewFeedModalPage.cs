/*
 * Creates a feed of the query-string type through a two-step modal. Without a usage argument it
 * shows a pick list whose links reload the same page with a usage added. With a usage it shows a
 * form for the name, an optional group, a description and, for public-only feeds, a connector
 * checkbox. On postback the handler builds a type-specific config and creates the feed. It then
 * attaches the description, group and connector, clears the feed and user caches, and closes the
 * modal on the new feed's package list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [ModalPage]
    [CanonicalUrl("/feed/new/create")]
    [PageTitle("Create New Feed")]
    internal sealed class CreateNewFeedModalPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public FeedType Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public FeedUsage? Usage { get; set; }

        public static string BuildUrl(FeedType type) => BuildUrl<CreateNewFeedModalPage>(Arg(nameof(Type), type));
        /// <summary>
        /// Keeps the current Type and adds the chosen usage, so each pick-list link reopens this
        /// page at the form step.
        /// </summary>
        private string BuildUrl(FeedUsage feedUsage) => BuildUrl<CreateNewFeedModalPage>(Arg(nameof(Type), this.Type), Arg(nameof(Usage), feedUsage));

        protected override void CreateChildControls()
        {
            var feedInfo = FeedTypeInfo.Infos[this.Type];

            //Single usage types (universal/asset/dev) will effectively no longer present the select usage page
            if (feedInfo.PublicGalleries.Length == 0)
                this.Usage = FeedUsage.PrivateOnly;

            // Usage is still null here only when the query string omitted it and the type has at
            // least one public gallery.
            if (!this.Usage.HasValue)
            {
                this.MainContent.Add(
                    InfoBox.Info("Before naming your new feed, select the primary use case for the feed. This is used to provide accurate setup guidance; you can always change it later."),
                    new PickList2(this.GetItems()),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
            else
            {
                var txtName = new AhTextInput
                {
                    Required = true,
                    MaxLength = 50,
                    Placeholder = feedInfo.Type == FeedType.Docker ? "e.g. app-images, base-images, dev-tool-images" :
                    feedInfo.Type == FeedType.Universal ? "e.g. app-dev-packages or component-packages" :
                    feedInfo.Type == FeedType.Asset ? "e.g. public-files" :
                    this.Usage == FeedUsage.Promoted ? "e.g. approved-" + feedInfo.Type.ToString().ToLower() :
                    this.Usage == FeedUsage.PublicOnly ? "e.g. public-" + feedInfo.Type.ToString().ToLower() : "e.g. internal-" + feedInfo.Type.ToString().ToLower(),
                    ServerValidate = value =>
                    {
                        value = value.Trim();
                        // A name must survive URI escaping unchanged, so characters such as spaces
                        // or slashes are rejected; for example "my feed" escapes to "my%20feed"
                        // and fails.
                        if (System.Uri.EscapeDataString(value) != value)
                            return new ValidationResults(false, Localization.CreateNewFeedPage.ConfigurePage.InvalidName.Value);
                        // Uniqueness ignores case, so "Internal-NuGet" is rejected when
                        // "internal-nuget" already exists.
                        if (FeedCache.GetFeeds(true).Any(f => string.Equals(f.Feed_Name, value, StringComparison.OrdinalIgnoreCase)))
                            return new ValidationResults(false, Localization.CreateNewFeedPage.ConfigurePage.NonUniqueName.Value);
                        return new ValidationResults();
                    }
                };

                // Only groups in which the user may manage feeds are offered.
                var groups = DB.FeedGroups_GetGroups()
                    .Where(g => UserContext.CanDo(ProGetSecuredTask.ManageFeeds, g.FeedGroup_Id))
                    .ToList();

                // Users without the global create-feeds task must place the feed in one of their
                // groups, and the empty first option is labelled "(required)" instead of "(none)".
                bool createInGroupOnly = !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateFeeds);

                var ddlGroup = new Select(
                    new Option(createInGroupOnly ? "(required)" : "(none)", string.Empty),
                    groups.Select(g => new Option(g.FeedGroup_Name, g.FeedGroup_Id.ToString()))
                )
                {
                    // When a group is required and the user has exactly one, it is preselected;
                    // otherwise nothing is preselected.
                    Required = createInGroupOnly,
                    SelectedValue = createInGroupOnly && groups.Count == 1 ? groups.FirstOrDefault()?.FeedGroup_Id.ToString() : null
                };

                var txtDescription = new AhTextArea
                {
                    Rows = 3,
                    Placeholder = Localization.CreateNewFeedPage.ConfigurePage.DescriptionPlaceholder.Value
                };

                // The label names the first public gallery. The field is only shown for
                // public-only usage, and only then is the checkbox read at postback.
                var cbCreateConnector = new AhCheckboxInput("Create a connector to " + feedInfo.PublicGalleries.FirstOrDefault().Name)
                {
                    Checked = true
                };

                this.MainContent.Add(
                    new SlimFormField((LiteralHtml)Localization.CreateNewFeedPage.ConfigurePage.FormFields.FeedType.Value, new FeedIcon(feedInfo.Type), this.Type, " (", this.Usage == FeedUsage.PublicOnly ? "free/open source" : this.Usage == FeedUsage.PrivateOnly ? "private/internal" : this.Usage == FeedUsage.Promoted ? "validated/promoted" : "mixed public/private", ")"),
                    new SlimFormField((LiteralHtml)Localization.CreateNewFeedPage.ConfigurePage.FormFields.FeedName.Value, txtName),
                    new SlimFormField((LiteralHtml)"Feed group:", ddlGroup) { Visible = createInGroupOnly || groups.Any() },
                    new SlimFormField((LiteralHtml)Localization.CreateNewFeedPage.ConfigurePage.FormFields.Description.Value, txtDescription),
                    new SlimFormField((LiteralHtml)null, cbCreateConnector) { Visible = this.Usage == FeedUsage.PublicOnly },
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                        Localization.CreateNewFeedPage.Title,
                        () =>
                        {
                            int? groupId = AH.ParseInt(ddlGroup.SelectedValue);
                            // The group privilege is checked again at postback, because the
                            // selected value comes back from the client; when the check fails, the
                            // handler returns without creating anything.
                            if (createInGroupOnly && !UserContext.CanDo(ProGetSecuredTask.ManageFeeds, groupId))
                                return;

                            // NuGet and Chocolatey configs enable API v3, PowerShell uses a plain
                            // NuGet config, Docker turns on common blob storage and layer
                            // scanning, and any other type gets the base FeedConfig.
                            var cfg = feedInfo.Type switch
                            {
                                FeedType.NuGet => new NuGetFeedConfig { UseApiV3 = true },
                                FeedType.Chocolatey => new NuGetFeedConfig { UseApiV3 = true },
                                FeedType.PowerShell => new NuGetFeedConfig(),
                                FeedType.Docker => new DockerFeedConfig { UseCommonBlobStorage = true, EnableLayerScanning = true },
                                FeedType.Npm => new NpmFeedConfig(),
                                FeedType.Debian => new DebianFeedConfig(),
                                _ => new FeedConfig()
                            };
                            cfg.FeedUsage = this.Usage;
                            cfg.FeedTipsEligible = FeedTips.ConnectClient;
                            // Features are cleared first and then built up from the type and
                            // usage.
                            cfg.FeedFeatures = 0;
                            if (feedInfo.IsDevFeedType)
                                cfg.FeedFeatures |= FeedFeatures.ProjectsAndBuilds;
                            // Scanning and license detection are skipped for Chocolatey and for
                            // private-only feeds. For example, a mixed NuGet feed whose type
                            // supports both gets both flags, while a private-only NuGet feed gets
                            // neither.
                            if (feedInfo.Type != FeedType.Chocolatey && cfg.FeedUsage is not (FeedUsage.PrivateOnly))
                            {
                                if (feedInfo.SupportsVulnerabilities)
                                    cfg.FeedFeatures |= FeedFeatures.VulnerabilityScanning;
                                if (feedInfo.SupportsLicenses)
                                    cfg.FeedFeatures |= FeedFeatures.LicenseDetection;
                            }
                            // The returned id is used for every follow-up call: description,
                            // group, connector and the redirect URL.
                            int id = Feed.CreateNewFeed(txtName.Value.Trim(), feedInfo.DomainTypeName, cfg);

                            // A description is only stored when it is non-blank after trimming.
                            if (!string.IsNullOrEmpty(txtDescription.Value.Trim()))
                                DB.Feeds_SetFeedProperty(id, null, txtDescription.Value.Trim());

                            if (groupId != null)
                                DB.Feeds_SetFeedGroup(id, groupId);

                            if (cfg.FeedUsage == FeedUsage.PublicOnly && cbCreateConnector.Checked)
                            {
                                var (connectorName, connectorUrl) = Connector.GetConnectorDefaults(feedInfo.Type);
                                // An existing connector with the default URL for this type is
                                // reused, so several feeds can share one connector instead of
                                // duplicating it.
                                int? connectorId = DB.Connectors_GetConnector(null, connectorUrl)?.Connector_Id;
                                if (connectorId == null)
                                {
                                    // New connectors only prevent downloads when filtering, and
                                    // PyPI connectors also require exact name matches.
                                    var connCfg = new ConnectorConfig { FilterMode = ConnectorFilterMode.PreventDownloadsOnly };
                                    if (feedInfo.Type == FeedType.Pypi)
                                        connCfg.ExactMatchOnly = true;

                                    connectorId = DB.Connectors_CreateOrUpdateConnector(feedInfo.DomainTypeName, connectorUrl, connectorName, connCfg.ToXml());
                                    // The dispatch executer is run only when a connector was newly
                                    // created.
                                    ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatch");
                                }
                                DB.Feeds_AddFeedConnector(id, connectorId.Value);
                            }

                            // Clearing both caches lets the new feed and its group membership show
                            // up at once. The modal then closes onto the feed's package list.
                            FeedCache.Invalidate();
                            WebUserContext.ClearCache();
                            this.CloseModalWindow(ListPackagesPage.BuildUrl(id));
                        }),
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        /// <summary>
        /// Items are yielded in a fixed order: public or Chocolatey community, private, promoted
        /// when possible, then mixed.
        /// </summary>
        private IEnumerable<PickListItem2> GetItems()
        {
            var feedInfo = FeedTypeInfo.Infos[this.Type];
            // Lowercased and pluralised with a plain "s", for use inside the item descriptions.
            var w_packages = feedInfo.PackageTypeName.ToLower() + "s";

            // Chocolatey always gets its community-repository item, whatever its gallery list
            // holds.
            if (feedInfo.Type == FeedType.Chocolatey)
            {
                yield return new PickListItem2(
                    this.BuildUrl(FeedUsage.PublicOnly),
                    "Chocolatey Community Packages",
                    "Cache and filter packages from the Chocolatey Community Repository (CCR)."
                );
            }
            else
            {
                if (feedInfo.PublicGalleries.Length > 0)
                {
                    yield return new PickListItem2(
                        this.BuildUrl(FeedUsage.PublicOnly),
                        "Free/Open Source " + feedInfo.Name,
                        $"Cache and filter open source {w_packages} from {feedInfo.PublicGalleries[0].Name}, scan for vulnerabilities, check licenses, etc."
                    );
                }
            }

            yield return new PickListItem2(
                this.BuildUrl(FeedUsage.PrivateOnly),
                "Private/Internal " + feedInfo.Name,
                $"Publish proprietary/private {feedInfo.Type} {w_packages} that you build for internal use in your organization."
            );

            // The promoted option only appears when at least one feed of this type already exists,
            // since packages are promoted from other feeds of the same type.
            if (FeedCache.GetFeeds(false).Any(f => f.FeedType == feedInfo.Type))
            {
                yield return new PickListItem2(
                    this.BuildUrl(FeedUsage.Promoted),
                    "Validated/promoted " + feedInfo.Name,
                    $"Promote {w_packages} into this feed from other {feedInfo.Type} feeds that meet internal quality standards."
                );
            }

            yield return new PickListItem2(
                this.BuildUrl(FeedUsage.Mixed),
                "Mixed " + feedInfo.Name,
                $"Host both third-party and {feedInfo.Type} {w_packages} you create."
            );
        }

        /// <summary>
        /// Runs as the page's privilege check. The user needs to be able to create a feed in at
        /// least one feed group; otherwise the denial names the manage-feeds task and the user's
        /// name, which may be null.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (!WebUserContext.CanCreateFeedInAtLeastOneFeedGroup())
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageFeeds, WebUserContext.UserInfo?.Name);
        }
    }
}
